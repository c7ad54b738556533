using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenviZa.Client {
    // A thin, nearly transparent strip along the owner's top edge: it reports a top resize
    // edge (with corners at both ends) and forwards non-client clicks to the owner.
    internal sealed class TopEdgeStrip : Control {
        private readonly Form _owner;
        public TopEdgeStrip(Form owner) {
            _owner = owner;
            TabStop = false;
            BackColor = AppWeb.Background;
            SetStyle(ControlStyles.Selectable, false);
        }

        protected override CreateParams CreateParams {
            // WS_EX_LAYERED has to be set at creation, or SetLayeredWindowAttributes in
            // OnHandleCreated has no effect.
            get { CreateParams cp = base.CreateParams; cp.ExStyle |= Native.WS_EX_LAYERED; return cp; }
        }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // Alpha 1 of 255: practically invisible, but still hit-testable.
            Native.SetLayeredWindowAttributes(Handle, 0, 1, Native.LWA_ALPHA);
        }

        protected override void WndProc(ref Message m) {
            switch (m.Msg) {
                case Native.WM_NCHITTEST: {
                    // Top resize edge; the outer ends act as the top corners.
                    long lp = m.LParam.ToInt64();
                    // LParam packs screen coordinates as two 16-bit halves. Casting to short keeps
                    // them signed, so monitors left of or above the primary one give negative
                    // values.
                    Point c = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                    // Each corner zone is three strip heights wide. A 4-pixel strip gives 12-pixel
                    // corners at both ends.
                    int cw = Height * 3;
                    m.Result = c.X < cw ? (IntPtr)Native.HTTOPLEFT
                             : c.X >= Width - cw ? (IntPtr)Native.HTTOPRIGHT
                             : (IntPtr)Native.HTTOP;
                    break;
                }
                case Native.WM_NCLBUTTONDOWN: case Native.WM_NCLBUTTONDBLCLK:
                    // Act on the owner, whose top edge this is.
                    if (_owner.IsHandleCreated) {
                        Native.SendMessage(_owner.Handle, m.Msg, m.WParam, m.LParam);
                        // The owner handled the click, so the strip itself does not act on it.
                        m.Result = IntPtr.Zero;
                    } else {
                        base.WndProc(ref m);
                    }
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }
    }
}
