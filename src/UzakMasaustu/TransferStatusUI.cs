/*
 * Keeps one shared progress window, created when first needed and owned by an open form. Every
 * public call is posted through that form's BeginInvoke, so the window and its counter are only
 * touched on that UI thread. Show, Update and Complete each bump the counter. Hide remembers the
 * counter and closes the window after the delay only if nothing newer arrived.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace UzakMasaustu
{
    /// <summary>
    /// Dosya transferi ilerleme penceresi (başlık, mesaj, ilerleme çubuğu).
    /// Her thread'den çağrılabilir; işler açık ana pencerenin UI thread'ine aktarılır.
    /// </summary>
    public static class TransferStatusUI
    {
        /// <summary>
        /// Recreated by OnUi whenever it is null or disposed, for example after the user closes it.
        /// </summary>
        private static Form _window;
        private static Label _message;
        private static ProgressBar _progress;
        // Her gösterimde artar; bekleyen Hide sadece kendi gösterimini kapatır
        private static int _version;

        public static void Show(string title, string message)
        {
            Show(title, message, 0);
        }

        public static void Show(string title, string message, int percent)
        {
            OnUi(() =>
            {
                _window.Text = title;
                Apply(message, percent);
            });
        }

        public static void Update(int percent, string message)
        {
            OnUi(() => Apply(message, percent));
        }

        public static void Complete(string message)
        {
            OnUi(() => Apply(message, 100));
        }

        public static void Hide(int delayMs)
        {
            OnUi(() =>
            {
                int version = _version;
                // A zero or negative delay becomes 1 ms. Example: Hide(2000) followed by an Update
                // within two seconds changes _version, so the window stays open.
                var timer = new Timer { Interval = Math.Max(1, delayMs) };
                timer.Tick += (s, e) =>
                {
                    timer.Dispose();
                    if (version == _version) _window.Hide();
                };
                timer.Start();
            });
        }

        private static void Apply(string message, int percent)
        {
            _version++;
            _message.Text = message;
            // The value is clamped to 0..100, so 130 shows as 100 and -5 as 0.
            _progress.Value = Math.Max(0, Math.Min(100, percent));
            if (!_window.Visible) _window.Show();
        }

        private static void OnUi(Action action)
        {
            try
            {
                // The progress window itself is never chosen as owner. If no form has a handle,
                // the call is dropped.
                Form owner = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != _window && f.IsHandleCreated && !f.IsDisposed);
                if (owner == null) return;
                owner.BeginInvoke(new Action(() =>
                {
                    if (_window == null || _window.IsDisposed) CreateWindow(owner);
                    action();
                }));
            }
            catch { } // Pencere kapanıyor olabilir
        }

        private static void CreateWindow(Form owner)
        {
            _window = new Form
            {
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(380, 80),
                Owner = owner
            };
            _message = new Label { Location = new Point(12, 12), Size = new Size(356, 30) };
            _progress = new ProgressBar { Location = new Point(12, 46), Size = new Size(356, 20) };
            _window.Controls.Add(_message);
            _window.Controls.Add(_progress);
        }
    }
}
