/*
 * Builds a button bar whose icons all come from one bitmap strip, which is cut into equal tiles
 * that form an image list. The constructor loads and tiles the strip and wires button clicks. set
 * with "add" then creates buttons one at a time and stores each named button in items under its
 * id, so later "enable" calls and click events can find it. A click reports the pressed button's
 * id as eid, with event "button", to the owning form. Separators are added to the bar but never
 * stored in items.
 */
using System;
using System.Collections.Generic; // for dictionary
using System.Linq; // for firstordefault
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;


namespace J.Net {
    [System.ComponentModel.DesignerCategory("Code")]
    //=========================================================================================================
    internal class JToolBar : Child {
        override public void Dispose() {
            if(!disposed) {disposed = true;
                // The image list built from the strip is disposed together with the bar.
                if (((ToolBar)widget).ImageList != null) ((ToolBar)widget).ImageList.Dispose();
                ((ToolBar)widget).Dispose();
            }
        }
        /// <summary>
        /// Maps each id given to "add" to its button; clicks search it by value, and enable looks
        /// it up by key.
        /// </summary>
        private Dictionary<String, ToolBarButton> items = new Dictionary<string, ToolBarButton>();
        public JToolBar(String n, String s, JForm f, Pane p) : base(n, s, f, p) {
            type = "tbar";
            // first parm is file for bitmap
            String[] parms = Cmd.qsplit(s);
            if (parms.Length == 0) { RenvoRioApp.theApp.theWd.error("tbar requires 1 bitmap file"); return; }
            if (!Util.cfexist(parms[0])) { RenvoRioApp.theApp.theWd.error("tbar bitmap file not found "); return; }
            Bitmap bmp2;
            // Copying into a new Bitmap and disposing the file-backed one releases the file,
            // because GDI+ keeps a bitmap's source file open while that bitmap is alive.
            using (Bitmap bmp1 = new Bitmap(parms[0].Trim())) { bmp2 = new Bitmap(bmp1); }
            Bitmap bmp = bmp2;
            if (bmp == null) { RenvoRioApp.theApp.theWd.error("tbar bitmap file invalid "); return; }
            ImageList ilist = GetImageListJ6(bmp);   // use ImageList from winforms rather than GDI Image List
            // The image list holds its own tile bitmaps, so the strip is no longer needed.
            bmp.Dispose();
            ToolBar widget = new ToolBar();
            if (RenvoRioApp.theApp.theWd.fontdef != null) widget.Font = RenvoRioApp.theApp.theWd.fontdef.font;
            widget.ImageList = ilist;
            widget.AutoSize = true;
            widget.Wrappable = true;
            widget.ShowToolTips = true;
            this.widget = widget;
            widget.ButtonClick += (object source, ToolBarButtonClickEventArgs e) => {
                cevent = "button";
                // convert button to id
                eid = items
                    .FirstOrDefault(x => x.Value == e.Button).Key; // get the key - linear search
                pform.signalevent(this);
            };
        }
        public override byte[] get(String p, String v) {
            ToolBar widget = (ToolBar)this.widget;
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream()) {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(ms)) {
                    if (p == "property") { sw.Write("caption\ntext\n"); sw.Write(Util.ba2s(base.get(p, v))); }
                    else if (p == "caption" || p == "text") sw.Write(widget.Text);
                    else sw.Write(Util.ba2s(base.get(p, v)));
                    sw.Close();
                }
                return ms.ToArray();
            }
        }

        public override void set(String p, String v) {
            ToolBar widget = (ToolBar)this.widget;
            if(p=="add") {
                String[] parms = Cmd.qsplit(v);
                // An empty first word makes a separator, which needs only the two-word minimum; a
                // named button needs at least four words, with the image index third and the
                // tooltip fourth.
                if (parms.Length < 2 || parms.Length >5) { RenvoRioApp.theApp.theWd.error("tbar set requires 2 to 5 arguments "); return; }
                ToolBarButton tbb;
                String id = parms[0];
                if(id == "") {tbb = new ToolBarButton(); tbb.Style = ToolBarButtonStyle.Separator;}
                else {
                    if (parms.Length < 4) { RenvoRioApp.theApp.theWd.error("tbar set requires 4 to 5 arguments "); return; }
                    // The index points into the image list built from the strip, so 0 shows the
                    // leftmost tile.
                    tbb = new ToolBarButton(); tbb.ImageIndex = Util.c_strtoi(parms[2]);
                    tbb.ToolTipText = parms[3];
                    // Dictionary.Add throws on a repeated id, and it does so before the button
                    // reaches the bar.
                    items.Add(id, tbb); // remember the tbb for later
                }
                widget.Buttons.Add(tbb); // establish so ordinal value is same as order in the icon
            } else if (p == "addsep") {
                ToolBarButton tbb = new ToolBarButton(); tbb.Style = ToolBarButtonStyle.Separator;
                widget.Buttons.Add(tbb); // establish so ordinal value is same as order in the icon
            } else if (p == "checked") {
            } else if (p == "value") {
            } else if (p == "enable") {
                String[] parms = Cmd.qsplit(v);
                if (parms.Length < 2) { RenvoRioApp.theApp.theWd.error("tbar enable requires 2 arguments "); return; }
                bool en = true;
                String id = parms[0];
                // Any second word other than "0" enables the button, so "1" and "yes" both turn it
                // on.
                if (parms.Length > 1) try { en = parms[1] != "0"; } catch (Exception) { }
                enable(id, en);
            } else base.set(p, v);
        }
        public ToolBarButton getValue(String id) {
            if (items.ContainsKey(id)) return items[id];
            return null;
        }
        public void enable(String n, bool en) {
            ToolBarButton tbb;
            // Ids that are unknown, including those of separators, are reported as errors rather
            // than ignored.
            if ((tbb = getValue(n)) == null) { RenvoRioApp.theApp.theWd.error("tbar button not found " + n); return; }
            tbb.Enabled = en;
        }

        // From here on is ToolBar stuff
        private ImageList GetImageListJ6(Bitmap bmp) {
            int bmpWidth = bmp.Width;
            int bmpHeight = bmp.Height;
            // Tiles are square with the strip's height. The exception is a strip 15 pixels high
            // and wider than 15, which gets 16-pixel-wide tiles; for example, 240x15 gives 15
            // tiles of 16x15.
            int iconWidth = bmpHeight == 15 && bmpWidth > 15 ? 16: bmpHeight;
            // we will not always have a 256x16 bitmap; in the general case we will compute the correct number of buttons
            Rectangle rc = new Rectangle(0, 0, bmpWidth, bmpHeight);
            // Locking in 32bpp ARGB lets each pixel be read as one int, whatever pixel format the
            // file uses.
            System.Drawing.Imaging.BitmapData bitmapData = bmp.LockBits(rc, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            IntPtr ptr = bitmapData.Scan0; // Pixel data ptr
            // Stride is in bytes, so dividing by 4 gives ints per row; this is the row step used
            // when indexing argbValues.
            int strideArgb = bitmapData.Stride / 4; // Pixels per row
            int[] argbValues = new int[strideArgb * bmpHeight];
            Marshal.Copy(ptr, argbValues, 0, strideArgb * bmpHeight); // Copy data to array elements
            bmp.UnlockBits(bitmapData);

            // Integer division drops leftover columns; for example, width 250 with 16-pixel tiles
            // gives 15 tiles and leaves 10 columns unused.
            int nbmp = bmpWidth / iconWidth; // number of bitmaps in imagelist
            ImageList imageList = new ImageList();
            imageList.ImageSize = new Size(iconWidth, bmpHeight); // create with the size we want
            for (int i = 0; i < nbmp; ++i) { // for each bitmap
                Bitmap bmpx = new Bitmap(iconWidth, bmpHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb); // make a bitmap for modification
                // copy the data to the destination bitmap
                Rectangle rcx = new Rectangle(0, 0, iconWidth, bmpHeight);
                System.Drawing.Imaging.BitmapData bitmapDatax = bmpx.LockBits(rcx, ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                IntPtr ptrx = bitmapDatax.Scan0; // Pixel data ptr
                int strideArgbx = bitmapDatax.Stride / 4; // Pixels per row
                int[] argbValuesx = new int[strideArgbx * bmpHeight];
                for (int l = 0; l < bmpHeight; ++l) { // for each row
                    for (int k = 0; k < iconWidth; ++k) { // for each column
                        // Tile i starts at column i*iconWidth of the strip, and each row is
                        // written at the tile's own stride.
                        argbValuesx[k + strideArgbx * l] = argbValues[k + i * iconWidth + strideArgb * l];
                    }
                }
                Marshal.Copy(argbValuesx, 0, ptrx, strideArgbx * bmpHeight);
                bmpx.UnlockBits(bitmapDatax);
                // Images are added in tile order, so ImageIndex n shows the nth tile from the
                // left.
                imageList.Images.Add(bmpx); // add bitmap to imagelist
            }
            return imageList;
        }
    }
}
