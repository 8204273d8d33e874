/*
 * Builds the Windows Forms containers behind J layouts and places child controls in them. Types
 * 'h' and 'v' get one auto-sizing UserControl. Types 'u' and 'l' get an outer UserControl holding
 * a single inner UserControl, which receives the children. 'g' gets no control, so bin stays null.
 * The add methods place children through box, which picks the inner panel where there is one; the
 * spacing and margin calls are accepted and ignored.
 */
using System;
using System.Windows.Forms;
// Layouts: horizontal and vertical

namespace J.Net
{
    [System.ComponentModel.DesignerCategory("Code")]
    class Layout : IDisposable
    {
        Pane ppane;
        public UserControl bin;    // null for grid
        protected bool disposed;
        /// <summary>
        /// Only 'h', 'v', 'u' and 'l' create a control; any other letter leaves bin null, as 'g'
        /// does.
        /// </summary>
        public char type;        // 'v', 'h', or 'g'
        int r,c,rs,cs,alignment,
            spacing;
        public int stretch;
        bool razed;
        int rmax,cmax;

        // the panel that holds the items: the inner panel of a 'u' or 'l' layout, else bin
        public Control box { get { return type == 'u' || type == 'l' ? bin.Controls[0] : bin; } }

        public virtual void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                if (bin != null)
                {
                    // Disposing bin also disposes its child controls. When this runs off the UI
                    // thread, the disposal is posted with BeginInvoke, so it happens later on the
                    // thread that owns the control.
                    if (bin.InvokeRequired)
                        bin.BeginInvoke((MethodInvoker)delegate() { bin.Dispose(); });
                    else
                        bin.Dispose();
                }
            }
        }

        public Layout(char type, int stretch, Pane p)
        {
            ppane=p;
            this.type=type;
            rmax=cmax=1;
            rs=cs=1;
            this.stretch=stretch;
            // The 'h' and 'v' branches are identical, so both give one auto-sizing panel that
            // children are added to directly.
            if ('h'==type)
            {
                bin=new UserControl();
                bin.Padding = new Padding(0);
                bin.Margin = new Padding(0);
                bin.AutoSize = true;
                bin.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                bin.SuspendLayout();
            }
            else if ('v'==type)
            {
                bin=new UserControl();
                bin.Padding = new Padding(0);
                bin.Margin = new Padding(0);
                bin.AutoSize = true;
                bin.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                bin.SuspendLayout();
            }
            else if ('u' == type)
            {
                // a is the outer panel that is stored in bin; b, its only child, becomes box and
                // receives the children.
                UserControl a = new UserControl();
                a.Padding = new Padding(0);
                a.Margin = new Padding(0);
                a.AutoSize = true;
                a.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                a.SuspendLayout();
                UserControl b = new UserControl();
                b.Padding = new Padding(0);
                b.Margin = new Padding(0);
                b.AutoSize = true;
                b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                b.SuspendLayout();
                a.Controls.Add(b);
                bin = a;
            }
            else if ('l' == type)  // same as 'u'
            {
                UserControl a = new UserControl();
                a.Padding = new Padding(0);
                a.Margin = new Padding(0);
                a.AutoSize = true;
                a.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                a.SuspendLayout();
                UserControl b = new UserControl();
                b.Padding = new Padding(0);
                b.Margin = new Padding(0);
                b.AutoSize = true;
                b.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                b.SuspendLayout();
                a.Controls.Add(b);
                bin = a;
            }

        }  // constructor
            
        public void addWidget(Control b)
        {
            // Null controls and grid layouts are ignored.
            if (type!='g' && b!=null) {
              if (type == 'u' || type == 'l')
              {
                // Adds only while the outer panel holds just the inner one, which is all that the
                // add methods here ever put there.
                if (1 == bin.Controls.Count) {
                  (((UserControl)bin.Controls[0]).Controls).Add(b);
                }
              }
              else
              {
                bin.Controls.Add(b);
              }
            }
        }  // addWidget

        public void addLayout(Layout b)
        {
            if (type!='g') box.Controls.Add(b.bin);
        }

        /// <summary>
        /// Spacing calls are accepted and do nothing.
        /// </summary>
        public void addSpacing(int n) { }
        public void addStretch(int n)
        {
            if (type!='g')
            {
                // An invisible plain Control stands in for the stretch; n is ignored.
                Control c=new Control();
                c.Visible = false;
                box.Controls.Add(c);
            }
        }

        public void removeWidget(Control b)
        {
            // Removes the control from the same panel that the add methods use.
            box.Controls.Remove(b);
        }

        public void setSpacing(int n) {
        }

        public void setContentsMargins(int left, int top, int right, int bottom) {
        }
    }  // Layout
}
