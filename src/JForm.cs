/*
 * Implements a Windows Forms window that the J interpreter builds and drives. Creation options
 * become window flags, and child controls are collected in a list with overflow panes, a menubar,
 * a toolbar and a statusbar. autosize fixes a base extent (bwidth, bheight) when the form is first
 * shown or queried, and OnResize later moves and stretches each child against that base by its
 * scale or move flags. Key presses, closing and timer ticks set cevent and fakeid and then call
 * signalevent, which sends a J sentence to the handler; state then serializes the form's and the
 * children's fields as name/value pairs for that handler. The app-wide Wd object shares the
 * current form, the event form, the form list and the activation counter with every form.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JEXEServerLib;

namespace J.Net {

    /// <summary>
    /// The attribute makes the Visual Studio designer open this class as code instead of a design
    /// surface.
    /// </summary>
    [DesignerCategory("Code")]
    class JForm : Form {

        // fields relating to Controls

        public bool pc6j;                         // loaded from pc6j.dll
        public bool oldform;                      // pre-6.05.90, uses locx, locy, sizew, sizeh
        /// <summary>
        /// Set before Close so that OnFormClosing lets the close through without a close event, and
        /// so that signalevent sends nothing more for this form.
        /// </summary>
        public bool closed;                       // used by close and Dispose methods
        /// <summary>
        /// Only applied to TopMost by showit, and only when the form ends up visible.
        /// </summary>
        public bool ptop;                         // form always on top of parent
        /// <summary>
        /// Set once by the first showit; until then qform runs autosize and reports the ini values
        /// in place of the live geometry.
        /// </summary>
        public bool shown;                        // has the form actually been made visible
        /// <summary>
        /// Both the constructor and OnActivated take Wd.FormSeq++, so a higher value means the form
        /// was created or activated more recently.
        /// </summary>
        public int seq;                           // sequence number, assigned on last activate
        /// <summary>
        /// Used once, on first show, through move, so it sets DesktopLocation; it applies only when
        /// both values differ from -1.
        /// </summary>
        public int inix = -1;                     // (inix,iniy) is initial location, unless (-1,-1)
        public int iniy = -1;
        /// <summary>
        /// Used once, on first show, through resize, so it sets the client area and not the outer
        /// window size.
        /// </summary>
        public int iniw = -1;                     // (iniw,init) is initial size, unless (-1,-1)
        public int inih = -1;
        public string id;                         // form id, as given at create
        public string locale;                     // default locale for this form
        /// <summary>
        /// Filled by signalevent for function keys and Ctrl+letter and cleared before other
        /// form-level events; state reports it as syschild when no real child caused the event.
        /// </summary>
        private string fakeid = "";               // ad hoc "children", used by callback JError
        /// <summary>
        /// signalevent stores the id of the child that has focus at each event and keeps the old
        /// value when no child has focus.
        /// </summary>
        private string lastfocus = "";            // last control to lose focus
        public int nextGroupIndex;                // zero for no group, incremented as each grouped item is added
        public JEditIjs editijx;                  // Exec: ijx replacemment for jijx when available
        public Child creategroup;                 // child wanting access to form between create and show
        /// <summary>
        /// autosize copies each member's widget client size into its own bwidth and bheight, which
        /// OnResize uses to lay out controls inside that box.
        /// </summary>
        public List<Child> subgroup;              // children in a staticbox or groupbox
        public Control subform;                   // pre-creation of subform or jijs
        public List<Control> subforms;            // dispose of these on form close

        // layout support fields
        public int pasx;                          // padding in x direction for autosize
        /// <summary>
        /// setpadding stores only the right and bottom padding here; autosize adds them to the
        /// client size and OnResize subtracts them before scaling.
        /// </summary>
        public int pasy;                          // padding in y direction for autosize
        /// <summary>
        /// Zero until the first autosize, which starts both at 1; OnResize does nothing while
        /// either is zero.
        /// </summary>
        public int bwidth;                        // width  at creation child.locx + max(0,sizew)
        public int bheight;                       // height at creation child.locy + max(0,sizeh)

        // child state (synced with arrays in Wd)
        public string cevent = "";
        /// <summary>
        /// addchild overwrites this each time, so it always refers to the most recently added
        /// child.
        /// </summary>
        public Child child;                       // last added child                            
        /// <summary>
        /// signalevent sets this to the event's child, or to null for form-level events, and state
        /// reads it to choose syschild and systype.
        /// </summary>
        public Child evtchild;                    // last signalevent child
        public List<Child> children;              // list of controls
        public JMenus menubar;                    // toplevel menubar, if not null, in children
        public JToolBar tbar;                     // toplevel toolbar , if not null, in children
        public JStatusBar sbar;                   // toplevel statusbar, if not null, in children
        /// <summary>
        /// The current pane: addpane replaces it, closepane falls back to the previous one, and
        /// autosize adds only this pane to the form's Controls.
        /// </summary>
        public Pane pane;                         // default oerflow panel
        /// <summary>
        /// The constructor creates the first entry through addpane(0), and closepane never removes
        /// that last remaining pane.
        /// </summary>
        public List<Pane> panes;                  // additional overflow panels
        public string pgroup = "";                // partitioned?
        /// <summary>
        /// set viewshow looks a name up here, turns the stored handle back into a Control and sets
        /// that control's visibility.
        /// </summary>
        public Dictionary<string, IntPtr> binx;   // simple names for things; pshow <-> viewshow

        // form state
        private string sysdata = "";
        /// <summary>
        /// Holds the bit sum from getsysmodifiers at the last event; it stays "0" until the first
        /// signalevent.
        /// </summary>
        private string sysmodifiers = "0";
        private ToolTip tooltip;                   // one ToolTip object per Form is recommended
        /// <summary>
        /// Guards Dispose so the cleanup of children, bars, timer and Wd references runs at most
        /// once.
        /// </summary>
        protected bool disposed = false;

        public bool needgc = false;                // true, when Collect is needed on close


        // --------------------------------------------------------------
        // waiting flag

        private bool _waiting = false;

        /// <summary>
        /// Both accessors are marked Synchronized, so each get or set takes the lock on this form
        /// instance.
        /// </summary>
        public bool waiting
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return _waiting; }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _waiting = value; }
        }

        // --------------------------------------------------------------
        // create

        public JForm(string s, string p, string loc, JForm parent, bool pc6) {
            // Setting Owner makes Windows Forms keep this form above its owner and minimize it
            // with the owner; a null parent leaves the form unowned.
            Owner = parent;
            pc6j = pc6;
            KeyPreview = true;
            id = s;
            locale = loc;
            // The same counter is bumped again in OnActivated, so creation alone already orders
            // this form after older ones.
            seq = RenvoRioApp.theApp.theWd.FormSeq++;
            panes = new List<Pane>();
            subgroup = new List<Child>();
            children = new List<Child>();
            subforms = new List<Control>();
            binx = new Dictionary<string, IntPtr>();
            tooltip = new ToolTip();

            // The option string is split on single spaces, then passed through Util.qsless with an
            // empty-string list before the words are checked.
            string[] so = p.Split(' ');
            string[] t = Util.qsless(so, new string[] { "" });
            // When invalidopt returns true the constructor stops here, so the caption, font, pane,
            // Resize handler and timer are not set up for this form.
            if (RenvoRioApp.theApp.theWd.invalidopt(s, t, "escclose closeok dialog popup minbutton maxbutton closebutton ptop owner nosize nomin " + Wd.form_style)) {
                return;
            }

            // These two flags decide what Esc does in OnKeyDown and whether OnFormClosing lets a
            // user close through.
            escclose = Util.sacontains(t, "escclose");
            closeok = Util.sacontains(t, "closeok");
            if (Util.sacontains(t, "nomin")) {
                MinimizeBox = false;
            }
            if (Util.sacontains(t, "nomax")) {
                MaximizeBox = false;
            }
            // When both nosize and dialog are given, dialog runs second and its FixedDialog border
            // wins.
            if (Util.sacontains(t, "nosize")) {
                FormBorderStyle = FormBorderStyle.FixedSingle;
            }
            if (Util.sacontains(t, "dialog")) {
                FormBorderStyle = FormBorderStyle.FixedDialog;
            }

            // The caption starts out as the form id; setpn can replace it later.
            setpn(s);
            // A default font in Wd applies to the form before any child exists, so children that
            // inherit the form font start with it.
            if (RenvoRioApp.theApp.theWd.fontdef != null) {
                setfont(RenvoRioApp.theApp.theWd.fontdef);
            }

            // Layout stays suspended from here until autosize calls ResumeLayout, so adding
            // children triggers no layout passes in between.
            SuspendLayout();
            // Zero padding, so autosize makes the client area exactly the extent of the children
            // until padding is set.
            setpadding(0, 0, 0, 0);
            // Creates the default pane, which becomes both pane and the first entry of panes.
            addpane(0);
            // Each later resize goes through OnResize, which repositions children against the base
            // extent set by autosize.
            Resize += new EventHandler(OnResize);

            // A Windows Forms timer, so Tick runs on the UI thread; settimer starts and stops it.
            timer = new Timer();
            timer.Tick += (source, e) => {
                // A tick becomes a form-level "timer" event with an empty fake id, sent the same
                // way as systimer sends it.
                if (source == timer) {
                    cevent = "timer";
                    fakeid = "";
                    signalevent(null);
                }
            };
        }

        // --------------------------------------------------------------
        // dispose

        protected override void Dispose(bool disposing) {
            // Only explicit disposal does the cleanup, and the disposed flag keeps a second call
            // from repeating it.
            if (disposing && !disposed) {
                disposed = true;

                // Children are disposed before the bars and the timer.
                foreach (Child c in children) {
                    c.Dispose();
                }

                if (menubar != null) {
                    menubar.Dispose();
                }

                if (sbar != null) {
                    sbar.Dispose();
                }

                if (tbar != null) {
                    tbar.Dispose();
                }

                if (timer != null) {
                    timer.Dispose();
                }

                // Clearing Wd's current and event form keeps later commands from reaching a
                // disposed window.
                if (this == RenvoRioApp.theApp.theWd.form) {
                    RenvoRioApp.theApp.theWd.form = null;
                }

                if (this == RenvoRioApp.theApp.theWd.evtform) {
                    RenvoRioApp.theApp.theWd.evtform = null;
                }

                // the session window going ends the program, as closing Tedit does
                if (this == RenvoRioApp.theApp._ijx) {
                    // Disposing the session form clears the app's reference to it and ends the
                    // application's message loop thread.
                    RenvoRioApp.theApp._ijx = null;
                    RenvoRioApp.theApp.ExitThread();
                }

                // Removes the form from Wd's list of open forms.
                RenvoRioApp.theApp.theWd.Forms.Remove(this);

                // A full collection runs only when needgc was set for this form.
                if (needgc) {
                    GC.Collect();
                }
            }
            // The base Dispose runs on every call, including repeated ones and finalizer-driven
            // ones.
            base.Dispose(disposing);
        }
        // --------------------------------------------------------------
        // call back to active J for this form

        public void append_smoutput(string s) {
            // Output is appended only on the jijx form with an editor attached; the caret then
            // scrolls to the end so the new text is visible.
            if (pgroup == "jijx" && editijx != null) {
                ((RichTextBox)editijx.widget).AppendText(s);
                ((RichTextBox)editijx.widget).ScrollToCaret();
            }
        }

        public void close() {
            // closed must be true before Close so that OnFormClosing does not cancel the close and
            // turn it into a J close event.
            closed = true;
            Close();
        }
        public void show() {
        }
        public void raise() {
        }

        public void activateWindow() { Activate(); }

        /// <summary>
        /// DesktopLocation is measured against the working area, so the taskbar's place affects
        /// where the form lands.
        /// </summary>
        public void move(int x, int y) {
            DesktopLocation = new Point(x, y);
        }

        public void resize(int w, int h) {
            // Sets the client area, so borders, caption and menu add to the outer size.
            ClientSize = new Size(w, h);
        }


        // --------------------------------------------------------------
        // child control management

        public void addchild(Child c) {
            // Every child goes through here, so the children list and the last-added child stay in
            // step.
            child = c;
            children.Add(c);
        }

        public void addmenu() {
            menubar = new JMenus("menu", "", this, null);
            addchild(menubar);
            menubar.initmenu();                 // add visuals (not a Control so init delayed)
        }

        public void addtbar(string p) {
            tbar = new JToolBar("tbar", p, this, null);
            addchild(tbar);
        }

        public void addsbar(string p) {
            sbar = new JStatusBar("sbar", p, this, null);
            addchild(sbar);
        }

        /// <summary>
        /// The new pane becomes current, so children added afterwards go into it until closepane.
        /// </summary>
        public Pane addpane(int n) {
            pane = new Pane(n, this);
            panes.Add(pane);
            return pane;
        }
        public void closepane() {
            // With one pane left this does nothing, so the default pane can never be removed.
            if (panes.Count <= 1) return;
            panes.RemoveAt(panes.Count - 1);
            pane = (Pane)panes[panes.Count - 1];
        }

        // --------------------------------------------------------------
        // return [utf8] formatted info from form

        public byte[] get(string p, string v) {

            // Each branch sets t, which is converted with Util.s2ba at the end; state returns its
            // own bytes directly.
            string t = "";

            // Only extent may take a value; for any other property a value reports an error and an
            // empty array is returned.
            if (v != "" && p != "extent") {
                RenvoRioApp.theApp.theWd.error("extra parameters: " + p + " " + v);
                return new byte[0];
            }

            if (p == "property") {
                StringBuilder sb = new StringBuilder();
                sb.Append("caption\nchildren\nenable\nextent\nfocus\n");
                sb.Append("focusable\nfont\nhasfocus\nhwnd\n");
                sb.Append("id\nlastfocus\nlocale\n");
                sb.Append("maxwh\nminwh\nproperty\nstate\n");
                sb.Append("stylesheet\nsysdata\nsysmodifiers\n");
                sb.Append("tooltip\nvisible\nwh\nxywh\n");
                t = sb.ToString();
            } else if (p == "caption") {
                t = Text;
            } else if (p == "children") {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < children.Count; i++) {
                    sb.Append(((Child)children[i]).id + "\n");
                }

                t = sb.ToString();
            } else if (p == "enable") {
                t = Util.i2s(Enabled ? 1 : 0);
            } else if (p == "extent") {
                // extent always answers "1 1", whatever value is passed.
                t = "1 1";
            } else if (p == "focus") {
                // Empty when getfocus finds no child that owns the focused control.
                Child c = getfocus();
                t = c != null ? c.id : "";
            } else if (p == "focusable") {
                t = Util.i2s(CanFocus ? 1 : 0);
            } else if (p == "font") {
                t = getfont();
            } else if (p == "hasfocus") {
                t = Util.i2s(Focused ? 1 : 0);
            } else if (p == "hwnd") {
                t = hsform();
            } else if (p == "id") {
                t = id;
            } else if (p == "lastfocus") {
                t = lastfocus;
            } else if (p == "locale") {
                t = locale;
            } else if (p == "minwh") {
                // minwh is always reported as "0 0".
                t = Util.i2s(0) + " " + Util.i2s(0);
            } else if (p == "state") {
                // state(0) leaves out the event fields (syshandler through syslocalec) and returns
                // the rest plus every child's state.
                return state(0);
            } else if (p == "sysdata") {
                t = sysdata;
            } else if (p == "sysmodifiers") {
                t = sysmodifiers;
            } else if (p == "visible") {
                t = Util.i2s(Visible ? 1 : 0);
            } else if (p == "wh") {
                t = Util.i2s(Width) + " " + Util.i2s(Height);
            } else if (p == "xywh") {
                t = Util.i2s(Left) + " " +
                    Util.i2s(Top) + " " +
                    Util.i2s(Width) + " " +
                    Util.i2s(Height);
            } else {
                // An unknown property reports an error and then returns the bytes of an empty
                // string.
                RenvoRioApp.theApp.theWd.error("get command not recognized: " + p + " " + v);
            }

            return Util.s2ba(t);
        }

        public string getfont() {
            return Utils.fontspec(Font);
        }

        public string getsysmodifiers() {
            // Each held modifier adds its own bit; for example Shift plus Control gives 1 + 2 =
            // "3", and Alt alone gives "4".
            return Util.i2s(
                ((ModifierKeys & Keys.Shift)   == 0 ? 0 : 1) +
                ((ModifierKeys & Keys.Control) == 0 ? 0 : 2) +
                ((ModifierKeys & Keys.Alt)     == 0 ? 0 : 4));
        }

        public Child getfocus() {
            // not great design, but works well in practice
            Control c = FindFocusedControl(this);
            // No focused control or no children gives null without scanning.
            if (c == null || children.Count == 0) return null;

            // seach backwards to find child with keyboard focus
            for (int i = children.Count - 1; 0 <= i; i--) {
                // The scan runs from the newest child back and matches only a child whose widget
                // is the focused control itself, so focus inside a composite widget finds no
                // child.
                Control t;
                Control w = t = children[i].widget;
                if (w != null && c == t) return children[i];
            }
            return null;
        }

        // on VS, default forms come with a basic message loop that doesn't 
        // handle input for IContainerControl components like JGroupBox. 
        public static Control FindFocusedControl(Control control) {
            // Follows ActiveControl down through nested containers and returns the innermost
            // control; when a container has no active control, the call on null returns null.
            var containerControl = control as ContainerControl;
            return (containerControl != null ? FindFocusedControl(containerControl.ActiveControl) : control);
        }

        // mostly for debug - who would need this info in a J app
        public string hschild(Child c) {
            // Reading Handle creates the window handle if it does not exist yet; a null child or
            // widget gives IntPtr.Zero.
            return Util.p2s(c != null && c.widget != null ? c.widget.Handle : IntPtr.Zero);
        }
        public string hsform() {
            return Util.p2s(Handle);
        }

        public byte[] qform() {
            // Before the first show the layout is computed here so that the reported size matches
            // what showit will produce; the ini values then override position and size.
            if (!shown) autosize();
            int x0 = Left;
            int y0 = Top;
            int w0 = ClientSize.Width;
            int h0 = ClientSize.Height;
            if (!shown) {
                if (inix != -1 && iniy != -1) {
                    x0 = inix;
                    y0 = iniy;
                }
                if (iniw != -1 && inih != -1) {
                    w0 = iniw;
                    h0 = inih;
                }
            }
            return Util.s2ba(Util.i2s(x0) + " " + Util.i2s(y0) + " " + Util.i2s(w0) + " " + Util.i2s(h0));
        }

        public Child id2child(string n) {
            for (int i = 0; i < children.Count; i++) {
                // Menu children are skipped, so an id shared with a menu item resolves to another
                // child or to null.
                if (children[i].type != "menu" && children[i].id == n) return children[i]; // menu gets messed up
            }
            return null;
        }

        public bool ischild(Child n) {
            return children.Contains(n);
        }


        // handle the re-activate due to user closing a MessageBox
        // the assumption is the only way the user can activate is to
        // close a message box
        protected override void OnActivated(EventArgs e) {
            // Each activation makes this Wd's current form and gives it the next sequence number,
            // so later commands go to the form the user last activated.
            RenvoRioApp.theApp.theWd.form = this;
            seq = RenvoRioApp.theApp.theWd.FormSeq++;

            base.OnActivated(e);
        }


        // allow forms with sbar to have the "close" button active
        protected override void OnFormClosing(FormClosingEventArgs e) {
            // A close already requested through close(), or a form made with closeok, closes
            // normally with no J event.
            if (closeok || closed) {
                base.OnFormClosing(e);
                return;
            }

            // since the close event comes in, calling "close." will destroy the form, not sending a close event 
            if (e.CloseReason == CloseReason.UserClosing) {
                // A user close is cancelled and sent to J as a close event; if the handler calls
                // close, closed becomes true and the form closes after all.
                e.Cancel = true;
                cevent = "close";
                fakeid = "";
                RenvoRioApp.theApp.theWd.form = this;
                signalevent(null);
                if (closed) e.Cancel = false;    // necessary for some bizzarre reason, signalevent cevent seems to force a close
            }

            // Every path ends in the base handler, which raises FormClosing with the possibly
            // changed Cancel flag.
            base.OnFormClosing(e);
        }


        // handle Return, Esc, everything else
        protected override void OnKeyDown(KeyEventArgs e) {
            // On jijs and jijx forms Esc is not taken by the form; it falls through to the later
            // checks.
            bool session = true;

            if (session) {
                if (pgroup == "jijs" || pgroup == "jijx")
                    session = false;
            }

            Keys k = e.KeyCode;

            // Any key with Alt held is ignored here, leaving it to menu handling.
            if (e.Alt) {        // handled by menu already
                return;
            }

            // Esc is always swallowed here, and once the form is closing nothing more is sent.
            if (k == Keys.Escape && session) {
                e.Handled = true;
                e.SuppressKeyPress = true;
                if (closed) {
                    return;
                }

                // With escclose and closeok the form closes at once; with escclose alone J
                // receives close and decides.
                if (escclose) {  // let J close it
                    if (closeok) {
                        closed = true;    // set before signalevent
                        Close();
                        return;
                    }

                    cevent = "close";
                    fakeid = "";
                    RenvoRioApp.theApp.theWd.form = this;
                    signalevent(null);

                } else {
                    // Without escclose, Esc becomes a cancel event and the form stays open.
                    cevent = "cancel";
                    fakeid = "";
                    RenvoRioApp.theApp.theWd.form = this;
                    signalevent(null);
                }
                return;
            }

            // Ctrl+Enter falls through to the later checks, so only plain Enter is handled here.
            if ((k == Keys.Return || k == Keys.Enter) && !e.Control) {
                Child c = getfocus();
                // These child types use Enter themselves, so it reaches them untouched and no form
                // event is sent.
                if (c != null && (c.type == "button" || c.type == "edit" ||
                    c.type == "editijx" || c.type == "editint" || c.type == "editmask" ||
                    c.type == "editnum" || c.type == "richedit" ||
                    c.type == "isidraw" || c.type == "isigraph" || c.type == "opengl")) {
                    return;
                } else {
                    // For any other focused child, or none, Enter is sent to J as the form's enter
                    // event and the key still reaches the control.
                    e.Handled = false;
                    e.SuppressKeyPress = false;
                    cevent = "enter";
                    fakeid = "";
                    RenvoRioApp.theApp.theWd.form = this;
                    signalevent(null);
                    return;
                }
            }

            // F1 to F24 are swallowed and sent as fkey; signalevent builds the fake id from the
            // key and modifiers, such as "f5shift".
            if (k >= Keys.F1 && k <= Keys.F24) {
                e.Handled = true;
                e.SuppressKeyPress = true;
                cevent = "fkey";
                RenvoRioApp.theApp.theWd.form = this;
                signalevent(null,e);
                return;
            }

            // Ctrl with A, C, X, V, Y or Z is left to the focused control for its editing
            // commands; without Ctrl these keys go on to the next checks.
            if (k == Keys.A || k == Keys.C || k == Keys.X || k == Keys.V || k == Keys.Y || k == Keys.Z) {
                if (e.Control)
                    return;
            }

            // ctrl-j for stop execution
            if (pgroup == "jijx" && k == Keys.J && e.Control) {
                // Only the jijx form acts on Ctrl+J, and the key is swallowed before the sentence
                // runs.
                e.Handled = true;
                e.SuppressKeyPress = true;
                // Ctrl+J on the jijx form runs the lab_renvorio_ verb only when that name is defined
                // as a verb (name class 3).
                RenvoRioApp.theApp.JDo(@"(i.0 0)""_ lab_renvorio_^:(3=4!:0<'lab_renvorio_') 0",false);
                return;
            }

            // else if it is ctrl and a char, let it go as if fkey
            if ((int)k >= 65 && (int)k <= 90 && e.Control) {
                // Keys.A through Keys.Z are codes 65 to 90, so any other Ctrl+letter is swallowed
                // and sent as fkey, for example Ctrl+Q as fake id "qctrl".
                e.Handled = true;
                e.SuppressKeyPress = true;
                cevent = "fkey";
                RenvoRioApp.theApp.theWd.form = this;
                signalevent(null, e);
                return;
            }

        }
        // --------------------------------------------------------------
        // set form properties

        public void set(string p, string v) {

            if (p == "enable") {
                // After Util.remquotes only "0" disables; any other value, empty included,
                // enables.
                Enabled = Util.remquotes(v) != "0";
            } else if (p == "cursor") {
                setcursor(v);
            } else if (p == "font") {
                setfont(v);
            } else if (p == "invalid") {
                Invalidate();             // repaint all
            } else if (p == "scale") {
                pscale(v);
            } else if (p == "scalefont") {
                pscalefont(v);
            } else if (p == "show" || p == "visible") {
                Visible = Util.remquotes(v) != "0";
            } else if (p == "viewshow") {
                // The first word names a view registered in binx; an optional second word sets
                // visibility, and "0" hides it.
                string[] so = v.Split(' ');
                string[] t = Util.qsless(so, new string[] { "" });
                if (t.Length == 0) {
                    RenvoRioApp.theApp.theWd.error("viewshow requires an id: " + p + " " + v);
                    return;
                }

                if (!binx.ContainsKey(t[0])) {
                    RenvoRioApp.theApp.theWd.error("view not found: " + p + " " + v);
                    return;
                }

                // Control.FromHandle returns null when the handle belongs to no Windows Forms
                // control in this process.
                Control c = Control.FromHandle(binx[t[0]]);
                if (c == null) {
                    RenvoRioApp.theApp.theWd.error("viewshow without pshow: " + p + " " + v);
                    return;
                }

                if (1 == t.Length) {
                    c.Visible = true;
                } else {
                    c.Visible = Util.remquotes(t[1]) != "0";
                }

            } else {
                // Unknown properties report an error and leave the form unchanged.
                RenvoRioApp.theApp.theWd.error("set command not recognized: " + p + " " + v);
            }
        }

        // presently "busy" does not show busy
        public virtual void setcursor(string p) {
            // The argument must be exactly one word.
            string[] so = p.Split(' ');
            string[] t = Util.qsless(so, new string[] { "" });
            if (t.Length != 1) {
                RenvoRioApp.theApp.theWd.error("set cursor requires 1 number: " + id + " " + p);
                return;
            }

            // Each accepted number selects the cursor named in its case; any other number reports
            // an error and leaves the cursor as it was.
            switch (Util.c_strtoi(t[0])) {
                case 32512: Cursor = Cursors.Arrow; break;
                case 32513: Cursor = Cursors.IBeam; break;
                case 32514: Cursor = Cursors.WaitCursor; break;
                case 32515: Cursor = Cursors.Cross; break;
                case 32516: Cursor = Cursors.UpArrow; break;
                case 32642: Cursor = Cursors.SizeNWSE; break;
                case 32643: Cursor = Cursors.SizeNESW; break;
                case 32644: Cursor = Cursors.SizeWE; break;
                case 32645: Cursor = Cursors.SizeNS; break;
                case 32646: Cursor = Cursors.SizeAll; break;
                case 32648: Cursor = Cursors.No; break;
                case 32650: Cursor = Cursors.AppStarting; break;
                case 32651: Cursor = Cursors.Help; break;
                default: RenvoRioApp.theApp.theWd.error("set cursor invalid argument: " + id + " " + p); break;
            }
        }

        public void setfont(string p) {
            // A JFont that fails to parse leaves the form font unchanged; the JFont is disposed on
            // both paths once its font has been taken.
            JFont jf = new JFont(p);
            if (jf.error) {
                RenvoRioApp.theApp.theWd.error("set font command failed: " + p);
                jf.Dispose();
                return;
            }
            Font = jf.font;
            jf.Dispose();

        }

        // -----------------------------------------------------------------
        // set wd params

        public void setfont(JFont p) {
            // Assigns the JFont's font directly without parsing or disposing the JFont.
            Font = p.font;
        }
        public Child setmenuid(string id) {
            // Gives the menubar as the owning Child when it holds an item with this id, otherwise
            // null; settbarid does the same for the toolbar.
            return menubar != null && menubar.getValue(id) != null ? (Child)menubar : null;
        }
        public Child settbarid(string id) {
            return tbar != null && tbar.getValue(id) != null ? (Child)tbar : null;
        }
        public void setpadding(int l, int t, int r, int b) {
            // The left and top values are ignored; only right and bottom padding are kept.
            pasx = r;
            pasy = b;
        }
        public void setpn(string p) {
            Text = p;
        }

        /// <summary>
        /// Percent scaling of every child's stored position and size: "150" scales both axes by
        /// 150, so locx 20 becomes 30, while "100 200" doubles heights only.
        /// </summary>
        private void pscale(string p) {
            string[] jso = p.Split(' ');
            string[] t = Util.qsless(jso, new string[] { "" });
            if (t.Length != 1 && t.Length != 2) {
                RenvoRioApp.theApp.theWd.error("requires 1 or 2 numbers: " + p);
                return;
            }

            int a, b;
            if (t.Length == 1) {
                a = b = Util.c_strtoi(t[0]);
            } else {
                a = Util.c_strtoi(t[0]);
                b = Util.c_strtoi(t[1]);
            }

            // Zero, negative or unparsed percentages are rejected before any child moves.
            if (a <= 0 || b <= 0) {
                RenvoRioApp.theApp.theWd.error("scale argument error " + a + " " + b);
                return;
            }

            SuspendLayout();
            foreach (Child c in children) {
                c.setxy((int)((float)c.locx * a / 100f), (int)((float)c.locy * b / 100f));
                // Negative stored sizes count as 0 here through max0.
                c.setwh((int)((float)max0(c.sizew) * a / 100f), (int)((float)max0(c.sizeh) * b / 100f));
            }
            ResumeLayout(false);

            // autosize then recomputes the base extent and the client size from the scaled
            // children.
            autosize();
        }

        private void pscalefont(string p) {
            string[] jso = p.Split(' ');
            string[] t = Util.qsless(jso, new string[] { "" });
            if (t.Length != 1) {
                RenvoRioApp.theApp.theWd.error("requires 1 number: " + p);
                return;
            }

            // The single word is a percentage; it must be positive.
            int a = Util.c_strtoi(t[0]);
            if (a <= 0) {
                RenvoRioApp.theApp.theWd.error("scalefont argument error " + a);
                return;
            }

            SuspendLayout();
            // The form font always gets the new size, after the children's, so a child that
            // inherits the form font is scaled once. Child font failures are ignored, and
            // richedit types keep their own fonts.
            foreach (Child c in children) {
                if (c.widget != null && c.type != "richedit"  && c.type != "richeditm") {
                    try {
                        // A 10 point font at 120 becomes 12 points; a child whose font cannot be
                        // rebuilt keeps its old one.
                        c.widget.Font = new Font(c.widget.Font.FontFamily, c.widget.Font.Size * a / 100.0f);
                    } catch (Exception) {
                    }
                }
            }
            Font = new Font(Font.FontFamily, Font.Size * a / 100.0f);
            ResumeLayout(false);
        }

        public void setpicon(string p) {
            // No words clears the icon; otherwise the first word is taken as a file path.
            string[] t = Cmd.qsplit(p);
            if (t.Length == 0) {
                Icon = null;
                return;
            }

            string s = t[0].Trim();
            if (Util.cfexist(s)) {
                try {
                    Icon i;
                    using (Icon ii = new Icon(s)) {
                        i = (Icon)ii.Clone();
                    }               // file is locked by Icon

                    Icon = i;
                } catch (Exception) {
                    // A file that exists but cannot be loaded as an icon reports an error and
                    // leaves the current icon.
                    RenvoRioApp.theApp.theWd.error("setpicon: icon interface error " + p);
                }
            } else {
                RenvoRioApp.theApp.theWd.error("setpicon: icon not found " + p);
            }
        }

        private Timer timer;
        private long timerInterval = 0;
        private bool closeok = false;
        private bool escclose = false;

        public void settimer(string p) {
            // The value is milliseconds; zero, negative or unparsed input stops the timer and any
            // positive value restarts it at the new interval.
            timerInterval = Util.c_strtol(p);
            if (0 < timerInterval) {
                timer.Interval = (int)timerInterval;
                timer.Start();
            } else {
                timer.Stop();
            }
        }
        // -----------------------------------------------------------------
        // services for Exec

        public void showit(string[] opt) {
            // a[0] chooses the window state: 1 maximized, 2 minimized, 3 hidden and anything else
            // normal; a nonzero a[1] shows the form without activating it.
            int[] a = RenvoRioApp.theApp.theWd.parsewindowstate(opt,0);

            // Layout and the initial position and size are applied only on the first call; later
            // calls only change the state and visibility.
            if (!shown) {
                shown = true;
                autosize();
                if (inix != -1 && iniy != -1) {
                    move(inix, iniy);
                }
                if (iniw != -1 && inih != -1) {
                    resize(iniw, inih);
                }
            }

            // Forcing a[0] to 3 overrides the caller's choice, so the session window is hidden
            // whatever state was asked for.
            if (RenvoRioApp.embedding && pgroup == "jijx" && !JEXEServer.showflag)  a[0] = 3;    // iidlg hide session
            if (pgroup == "jijx" && !Utils.ShowIde)                             a[0] = 3;    // iidlg hide session

            if (1 == a[0]) {
                WindowState = FormWindowState.Maximized;
            } else if (2 == a[0]) {
                WindowState = FormWindowState.Minimized;
            } else {
                WindowState = FormWindowState.Normal;
            }

            // State 3 hides the form after WindowState has been set to Normal by the branch above.
            if (3 != a[0]) {
                Show();
                if (a[1] == 0) {
                    Activate();
                }
            } else {
                Hide();
            }

            // TopMost and centering apply only when the form ended up visible; CenterScreen
            // placement is redone against the working area after the form has its final size.
            if (Visible) {
                TopMost = ptop;
                if (StartPosition == FormStartPosition.CenterScreen) ReallyCenterToScreen();
            }
        }

        // sets bwidth, bheight (requires font already set)
        public void autosize() {

            // for column formats, finish off the just-completed columns
            for (int i = panes.Count - 1; 0 <= i; i--) {
                // Panes are finished from the newest back to the default one.
                panes[i].fini();
            }

            // add the pane to the form with as auto-fill -- fill is the last added control to the client area
            if (tbar != null) {
                // The toolbar docks at the top and the pane starts just below it, so the pane's Y
                // becomes the vertical offset used here and in OnResize.
                tbar.widget.Dock = DockStyle.Top;
                Controls.Add(tbar.widget);
                Controls.Add(pane);
                pane.Location = new Point(0, tbar.widget.Bounds.Height);
            } else {
                Controls.Add(pane);
            }
            if (sbar != null) {
                sbar.widget.Dock = DockStyle.Bottom;
                Controls.Add(sbar.widget);
            }


            // Starting at 1 keeps the extent nonzero even with no children, which turns on
            // OnResize from now on.
            bwidth = 1;
            bheight = 1;

            // force static boxes behind by draw order
            foreach (Child c in children) {
                if (c.widget != null) {
                    // Group and static boxes go to the back of the z-order so the controls laid
                    // over them stay visible.
                    if ("groupbox" == c.type || "staticbox" == c.type) c.widget.SendToBack();
                }
            }

            // compute max children width and height
            foreach (Child c in children) {
                // Only top-level children that take part in layout count; a child at locx 10 with
                // sizew -80 reaches 10 + 80 = 90, because sizes count by magnitude.
                if (c.widget != null && c.container == null && !c.nopas) {
                    if (bwidth < c.locx + Math.Abs(c.sizew))  bwidth = c.locx + Math.Abs(c.sizew);
                    if (bheight < c.locy + Math.Abs(c.sizeh)) bheight = c.locy + Math.Abs(c.sizeh);
                }
            }

            foreach (Child c in subgroup) {
                if (c.widget != null) {
                    c.bwidth = c.widget.ClientSize.Width;
                    c.bheight = c.widget.ClientSize.Height;
                }
            }

            // The pane's top is the toolbar height when a toolbar exists, otherwise 0.
            int yoffset = pane.Location.Y;
            {
                int sys_h = 0;
                if (sbar != null) {
                    sys_h = sbar.widget.Bounds.Height;
                    // The statusbar sits just below the children plus bottom padding and the
                    // toolbar offset.
                    sbar.widget.Top = bheight + pasy + yoffset;
                }
                // With bwidth 200, pasx 10, bheight 100, pasy 10, a 25 pixel toolbar and a 20
                // pixel statusbar the client size becomes 210 by 155.
                ClientSize = new Size(bwidth + pasx, bheight + pasy + yoffset + sys_h);
                // Ends the suspension begun in the constructor (or in a later caller) without
                // forcing an immediate layout pass.
                ResumeLayout(false);
            }

        }
        // -----------------------------------------------------------------
        // signal event to interpreter
        // first, do decoding of active hit-tested values


        // signal event to J with the given control child and event type
        public void signalevent(Child c) {
            // Form-level events pass no key data; only the fkey branch reads it.
            signalevent(c, null);
        }

        public void signalevent(Child c, KeyEventArgs e) {
            // Nothing is sent while events are globally off or after the form has started closing.
            if (Util.NoEvents != 0 || closed) {
                return;
            }

            // The handler locale is the form's, unless the child has a locale of its own.
            string sigLocale = locale;
            RenvoRioApp.theApp.theWd.evtform = this;
            sysmodifiers = getsysmodifiers();

            if (c != null) {
                evtchild = c;
                c.setform();
                // sysdata comes from the child, so a form-level event reports whatever the last
                // child event left.
                sysdata = c.sysdata;
                sigLocale = c.locale != "" ? c.locale : locale;
            } else {
                evtchild = null;
                if (cevent == "fkey") {
                    Keys k = e.KeyCode;
                    // e.KeyData as int includes Alt, Shift, and Control
                    // Control-(A..Z) gets Control-(a..z) not A..Z as this is the preferred "settable/standard" interactive set
                    if ((int)k >= 65 && (int)k <= 90 && e.Control) {
                        // Ctrl+A gives (char)(65 + 32), that is "a", then "actrl", or "actrlshift"
                        // with Shift held.
                        fakeid = Convert.ToString((char)((int)k + 32));
                        fakeid = fakeid + "ctrl" + (e.Shift ? "shift" : "");
                    } else if (k >= Keys.F1 && k <= Keys.F24) {
                        // F1 maps to 1, so Shift+F5 gives "f5shift" and Ctrl+F3 gives "f3ctrl".
                        fakeid = "f" + Convert.ToString((int)k + 1 - (int)Keys.F1) + (e.Control ? "ctrl" : "") + (e.Shift ? "shift" : "");
                    }
                }
            }

            // lastfocus changes only when some child owns the focused control.
            Child cf = getfocus();
            string t = cf != null ? cf.id : "";
            if (t != "") {
                lastfocus = t;
            }

            // In this mode an event that arrives while J is already running a call is dropped
            // after pumping pending messages, so handlers do not nest.
            if (RenvoRioApp.theApp.theWd.tnomsgs && RenvoRioApp.theApp.jInterface.callDepth > 0) {
                System.Windows.Forms.Application.DoEvents();
                return;
            }

            bool shimx = false;
            if (shimx) {
                RenvoRioApp.theApp.JDo(@"(i.0 0)""_ wdhandlerx_renvorio_ '" + sigLocale + "'", false);
            } else {
                // The handler verb is named in sigLocale, so the event goes to the child's locale
                // when it has one and to the form's otherwise.
                RenvoRioApp.theApp.JDo(@"(i.0 0)""_ wdhandler_" + sigLocale + "_$0",false);
            }
        }

        // form formatted state to send with event to interpreter
        
        public byte[] state(int evt) {

            // Called with a nonzero evt for event data, or with 0 from get("state").
            string s, s2, t;

            string p_locale = "";
            string p_id = id;

            using (MemoryStream ms1 = new MemoryStream()) {
                using (StreamWriter sw = new StreamWriter(ms1)) {

                    // With an event, the names are built from the form id, or the child's
                    // fakeparent when set, plus the child id and event type.
                    if (evt != 0) {
                        if (evtchild != null) {
                            s = evtchild.eid;   // id of child
                            t = evtchild.cevent;
                            p_locale = evtchild.locale;
                            if (evtchild.fakeparent != null) p_id = evtchild.fakeparent;
                        } else {
                            s = fakeid;         // id of fake child created at signalevent
                            t = cevent;
                        }

                        // For form f, child ok and type button, sysevent is "f_ok_button"; a
                        // form-level close with no fake id gives "f_close" since s2 stays empty.
                        s2 = s == "" ? "" : s + "_";
                        sw.Write(Util.spair("syshandler", p_id + "_handler"));
                        sw.Write(Util.spair("sysevent", p_id + "_" + s2 + t));
                        sw.Write(Util.spair("sysdefault", p_id + "_default"));
                        sw.Write(Util.spair("sysparent", p_id));
                        sw.Write(Util.spair("syschild", s));
                        sw.Write(Util.spair("systype", t));
                        sw.Write(Util.spair("syslocalec", p_locale));
                    }
                    // These pairs are written for both calls, with or without an event.
                    sw.Write(Util.spair("syslocalep", locale));
                    sw.Write(Util.spair("syshwndp", hsform()));
                    sw.Write(Util.spair("syshwndc", hschild(evtchild)));
                    sw.Write(Util.spair("syslastfocus", lastfocus));
                    Child current = getfocus();
                    sw.Write(Util.spair("sysfocus", current != null ? current.id : ""));
                    sw.Write(Util.spair("sysmodifiers", sysmodifiers));
                    sw.Write(Util.spair("sysdata", sysdata));
                }
                // The form's pairs come first and each child's state follows in children order.
                byte[] b = ms1.ToArray();
                using (MemoryStream ms2 = new MemoryStream()) {
                    ms2.Write(b, 0, b.Length);
                    for (int i = 0; i < children.Count; i++) {
                        byte[] b1 = children[i].state();
                        ms2.Write(b1, 0, b1.Length);
                    }
                    return ms2.ToArray();
                }
            }
        }

        private void status(string s) {
        }

        // objects needed specifically for form management
        private void systimer() {
            // Sends the same form-level timer event as the timer's Tick handler.
            cevent = "timer";
            fakeid = "";
            signalevent(null);
        }

        /// <summary>
        /// Nothing moves until autosize has set the base extent; children are then placed against
        /// it.
        /// </summary>
        private void OnResize(object sender, EventArgs e) {
            if (bwidth != 0 && bheight != 0) {
                SuspendLayout();
                int yoffset = pane.Location.Y;
                int sys_h = 0;
                if (sbar != null) {
                    sys_h = sbar.widget.Bounds.Height;
                }
                int w = ClientSize.Width - pasx;
                // w and h are the space left for children after padding, toolbar and statusbar,
                // matching the terms autosize added.
                int h = ClientSize.Height - pasy - (yoffset + sys_h);
                // With bwidth 200 and w 400, scalex is 2 and xshiftpas is 200.
                float scalex = (float)((float)w / (float)bwidth);
                float scaley = (float)((float)h / (float)bheight);
                int xshiftpas = w - bwidth;
                int yshiftpas = h - bheight;

                foreach (Child c in children) {
                    // Bars, children inside containers and children marked nopas are skipped in
                    // this pass.
                    if (c.widget != null && c != tbar && c != sbar && c.container == null && !c.nopas) {
                        int x1 = c.locx;
                        int y1 = c.locy;
                        int wx = Math.Abs(c.sizew);
                        int hy = Math.Abs(c.sizeh);
                        int x2 = x1;
                        int y2 = y1;
                        int x3 = x1 + wx;
                        int y3 = y1 + hy;

                        // A left edge at locx 10 goes to 20 when scaled, to 210 when moved, and
                        // otherwise stays where the widget is now.
                        if (c.leftscale || c.leftmove) {
                            if (c.leftscale) {
                                x2 = (int)(scalex * x2);
                            } else {
                                x2 = x2 + xshiftpas;
                            }
                        } else {
                            x2 = c.widget.Location.X;
                        }

                        if (c.topscale || c.topmove) {
                            if (c.topscale) {
                                y2 = (int)(scaley * y2);
                            } else {
                                y2 = y2 + yshiftpas;
                            }
                        } else {
                            y2 = c.widget.Location.Y;
                        }

                        if (c.rightscale || c.rightmove) {
                            if (c.rightscale) {
                                // A right edge at 110 keeps a gap of 90 to the base edge; scaled
                                // it goes to 400 - 2 * 90 = 220, moved it goes to 400 - 90 = 310.
                                x3 = w - (int)(scalex * (bwidth - x3));
                            } else {
                                x3 = w - (bwidth - x3);
                            }
                        } else {
                            x3 = c.widget.Location.X + c.widget.Size.Width;
                        }

                        if (c.bottomscale || c.bottommove) {
                            if (c.bottomscale) {
                                y3 = h - (int)(scaley * (bheight - y3));
                            } else {
                                y3 = h - (bheight - y3);
                            }
                        } else {
                            y3 = c.widget.Location.Y + c.widget.Size.Height;
                        }

                        // The new bounds come from the four edges, so an edge that neither scales
                        // nor moves keeps the widget's current value.
                        c.widget.Location = new Point(x2, y2);
                        c.widget.Size = new Size(x3 - x2, y3 - y2);
                    }
                }

                ResumeLayout(false);
            }

            // resize subforms to keep the same distance between the forms
            if (bwidth != 0 && bheight != 0) {

                SuspendLayout();

                // Children inside a container are placed against that container's client size,
                // less its padding, and the base box autosize stored for it.
                foreach (Child c in children) {
                    if (c.widget != null && c.container != null && 0 != c.container.bwidth && 0 != c.container.bheight && !c.nopas) {
                        int ww = c.container.widget.ClientSize.Width - c.container.pasx;
                        int hh = c.container.widget.ClientSize.Height - c.container.pasy;
                        float scalex = (float)((float)ww / (float)c.container.bwidth);
                        float scaley = (float)((float)hh / (float)c.container.bheight);
                        int xshiftpas = ww - c.container.bwidth;
                        int yshiftpas = hh - c.container.bheight;

                        // keep this in synch with the above code for forms as pasted
                        int x1 = c.locx;
                        int y1 = c.locy;
                        int wx = Math.Abs(c.sizew);
                        int hy = Math.Abs(c.sizeh);
                        int x2 = x1;
                        int y2 = y1;
                        int x3 = x1 + wx;
                        int y3 = y1 + hy;

                        if (c.leftscale || c.leftmove) {
                            if (c.leftscale) {
                                x2 = (int)(scalex * x2);
                            } else {
                                x2 = x2 + xshiftpas;
                            }
                        } else {
                            x2 = c.widget.Location.X;
                        }

                        if (c.topscale || c.topmove) {
                            if (c.topscale) {
                                y2 = (int)(scaley * y2);
                            } else {
                                y2 = y2 + yshiftpas;
                            }
                        } else {
                            y2 = c.widget.Location.Y;
                        }

                        if (c.rightscale || c.rightmove) {
                            if (c.rightscale) {
                                x3 = ww - (int)(scalex * (c.container.bwidth - x3));
                            } else {
                                x3 = ww - (c.container.bwidth - x3);
                            }
                        } else {
                            x3 = c.widget.Location.X + c.widget.Size.Width;
                        }

                        if (c.bottomscale || c.bottommove) {
                            if (c.bottomscale) {
                                y3 = hh - (int)(scaley * (c.container.bheight - y3));
                            } else {
                                y3 = hh - (c.container.bheight - y3);
                            }
                        } else {
                            y3 = c.widget.Location.Y + c.widget.Size.Height;
                        }

                        c.widget.Location = new Point(x2, y2);
                        c.widget.Size = new Size(x3 - x2, y3 - y2);
                    }
                }

                // toolbar and statusbar expansion is exempt from the above rules
                ResumeLayout(false);
            }

            // need to do this last after all variables fetched, facilitated by SuspendLayout/ResumeLayout
            if (bwidth != 0 && bheight != 0) {
                // The bars are stretched to the full client width last, after the other children
                // have been placed; ResumeLayout(true) then runs a layout pass at once.
                SuspendLayout();
                if (tbar != null) {
                    tbar.widget.Width = ClientSize.Width;
                }

                if (sbar != null) {
                    sbar.widget.Width = ClientSize.Width;
                }

                ResumeLayout(true);
            }
        }

        // -----------------------------------------------------------------
        // extra utilites

        public void ReallyCenterToScreen() {
            // Centers in the working area of the screen holding the form, so the taskbar is left
            // out of the centering.
            Screen s = Screen.FromControl(this);
            Rectangle r = s.WorkingArea;
            // Math.Max keeps the top-left corner on screen; a form 200 pixels wider than a working
            // area starting at 0 is placed at X 0, not -100.
            Point p = new Point {
                X = Math.Max(r.X, r.X + (r.Width - this.Width) / 2),
                Y = Math.Max(r.Y, r.Y + (r.Height - this.Height) / 2)
            };
            Location = p;
        }

        // does not throw
        public void settooltip(Control c, string s) {
            // A null control is ignored; otherwise the text replaces any tooltip already set on
            // that control.
            if (c != null) tooltip.SetToolTip(c, s);
        }

        private int max0(int a) {
            // Negative or zero input gives 0, so pscale never produces a negative size from a
            // stored negative one.
            return 0 < a ? a : 0;
        }
    }
}
