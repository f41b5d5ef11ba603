// Stand-in for Microsoft Edge WebView2 (stubs/WebView2): the WinForms control. It hosts a
// stand-in CoreWebView2 and paints the current address and title so screenshots show where it is.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly SynchronizationContext createdContext;
        private CoreWebView2 created;
        private Task initialization;
        private Color defaultBackgroundColor = Color.White;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            createdContext = SynchronizationContext.Current;
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CoreWebView2CreationProperties CreationProperties { get; set; }

        public bool AllowExternalDrop { get; set; } = true;

        public Color DefaultBackgroundColor
        {
            get
            {
                return defaultBackgroundColor;
            }
            set
            {
                defaultBackgroundColor = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Only stored here; the real control zooms the page by this factor.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0;

        /// <summary>Null until CoreWebView2InitializationCompleted has been raised.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        /// <summary>
        /// Creates the core once; the completion event is posted to the UI thread (so handlers
        /// attached right after this call still see it) and the task completes after it.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is never read, while the real control creates its core in
            // that environment. A second call here returns the first task whatever environment it
            // names.
            if (initialization != null)
            {
                return initialization;
            }
            var done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            initialization = done.Task;
            SynchronizationContext context = SynchronizationContext.Current ?? createdContext;
            created = new CoreWebView2(context, Repaint);
            Action raise = () =>
            {
                if (IsDisposed)
                {
                    done.TrySetCanceled();
                    return;
                }
                CoreWebView2 = created;
                Repaint();
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs { IsSuccess = true });
                done.TrySetResult(null);
            };
            if (context == null)
            {
                raise();
            }
            else
            {
                context.Post(_ => raise(), null);
            }
            return initialization;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(defaultBackgroundColor);
            CoreWebView2 core = CoreWebView2;
            string text = core == null
                ? "WebView2 stand-in (not initialized)"
                : "WebView2 stand-in\r\nAddress: " + core.Source + "\r\nTitle: " + core.DocumentTitle;
            Rectangle area = Rectangle.Inflate(ClientRectangle, -8, -8);
            TextRenderer.DrawText(e.Graphics, text, Font, area, Color.Black, TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            base.OnPaint(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                created?.Close();
                created = null;
                CoreWebView2 = null;
            }
            base.Dispose(disposing);
        }

        private void Repaint()
        {
            if (!IsDisposed)
            {
                Invalidate();
            }
        }
    }
}
