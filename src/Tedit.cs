/*
 * Shows a terminal-style window in which a RichTextBox serves as the J session. Pressing Enter on
 * the last line sends that line either to a pending input request or to callJ. Pressing Enter on
 * an earlier line copies it to the end for editing. append_smoutput adds output text and keeps the
 * caret in view.
 */
using System;

using System.Windows.Forms;

namespace J.Net
{
  public class Tedit : System.Windows.Forms.Form
  {
		private System.Windows.Forms.RichTextBox textBox1;
	
    private System.ComponentModel.IContainer components;

		/// <summary>
		/// Set by other code while it waits for a line of input. The synchronized accessors lock on
		/// the form, so a reader on another thread sees updates.
		/// </summary>
		private bool _waiting;

		public bool waiting
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			get
			{
				return _waiting;
			}

			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			set
			{
				_waiting = value;
			}
		}

		public Tedit()
    {
      InitializeComponent();
    }

    public void append_smoutput(string s)
    {
      textBox1.AppendText(s);
			textBox1.ScrollToCaret();
		}

		private void textBox1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			RichTextBox rb = (RichTextBox)sender;

			switch (e.KeyCode)
			{
				case Keys.Return:
					// Ctrl+Enter and Shift+Enter are not handled here, so the control inserts an
					// ordinary newline.
					if(!e.Control && !e.Shift)
					{
						e.Handled = true;
						e.SuppressKeyPress = true;
						int ln = rb.GetLineFromCharIndex(rb.SelectionStart);
						if(ln == rb.Lines.Length-1)
						{
							rb.AppendText(Environment.NewLine);
							if (waiting)
							{
								// The completed line is handed over through jInterface._input, and
								// clearing waiting signals the waiting reader. Nothing is executed
								// on this path.
								RenvoRioApp.theApp.jInterface._input = string.Copy(rb.Lines[ln]);
								waiting = false;
							}
							else
							{
								// When called from another thread, the line is run on the UI
								// thread, which then appends the three-space prompt.
								if (this.InvokeRequired)
								{
									this.BeginInvoke(
										(MethodInvoker)(()
										=>
										{
											RenvoRioApp.theApp.jInterface.callJ(rb.Lines[ln]);
											rb.AppendText("   ");
										})
									);
								}
								else
								{
									RenvoRioApp.theApp.jInterface.callJ(rb.Lines[ln]);
									rb.AppendText("   ");
								}
							}
						}
						else
						{
							rb.AppendText(Environment.NewLine);
							rb.AppendText(rb.Lines[ln]);
							rb.Select(rb.Text.Length, 0);
						}
					}
					break;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.textBox1 = new System.Windows.Forms.RichTextBox();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textBox1.Location = new System.Drawing.Point(12, 12);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Both;
			this.textBox1.Size = new System.Drawing.Size(574, 299);
			this.textBox1.TabIndex = 0;
			this.textBox1.WordWrap = false;
			this.textBox1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBox1_KeyDown);
			// 
			// Tedit
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(598, 323);
			this.Controls.Add(this.textBox1);
			this.Name = "Tedit";
			this.KeyPreview = false;
			this.Text = "Term";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
