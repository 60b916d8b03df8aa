using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace UzakMasaustu
{
    /// <summary>
    /// Yerel panoyu izler (metin, dosya/klasör listesi) ve uzak taraftan gelenleri panoya yazar.
    /// WinForms Clipboard çağrıları STA thread'de çalışmalı (pencere açıkken onun UI thread'inde); çağıranlar background thread'ler.
    /// </summary>
    public class ClipboardManager
    {
        // Mono'da pano değişim bildirimi yok: bu aralıkla yoklanır
        private const int PollIntervalMs = 300;
        // Pano tek bir kaynak; aynı anda iki thread'den erişilmemeli
        private static readonly object ClipboardLock = new object();

        private volatile bool _monitoring;
        // Panoda en son görülen (ya da bizim yazdığımız) içerik; değişiklik buna göre anlaşılır
        private string _lastSeen;

        public event Action<string> ClipboardTextChanged;
        public event Action<string[]> ClipboardFilesChanged;

        public void StartMonitoring()
        {
            if (_monitoring) return;
            _monitoring = true;
            var monitor = new Thread(() =>
            {
                // İlk okuma başlangıç kabul edilir; sadece sonraki kopyalamalar gönderilir
                bool baseline = true;
                while (_monitoring)
                {
                    try
                    {
                        string signature = ReadSignature(out string text, out string[] files);
                        if (baseline)
                        {
                            _lastSeen = signature;
                            baseline = false;
                        }
                        else if (signature != null && signature != _lastSeen && _monitoring)
                        {
                            _lastSeen = signature;
                            if (files != null)
                                ClipboardFilesChanged?.Invoke(files);
                            else
                                ClipboardTextChanged?.Invoke(text);
                        }
                    }
                    catch { } // Pano geçici olarak okunamayabilir
                    Thread.Sleep(PollIntervalMs);
                }
            });
            monitor.SetApartmentState(ApartmentState.STA);
            monitor.IsBackground = true;
            monitor.Start();
        }

        public void StopMonitoring()
        {
            _monitoring = false;
        }

        public void SetClipboardText(string text)
        {
            RunSta(() =>
            {
                Clipboard.SetText(text);
                _lastSeen = "T:" + text;
            });
        }

        /// <summary>
        /// Yolları yapıştırmaya hazır dosya listesi olarak panoya koyar (drop effect: Copy).
        /// Koyamazsa hata fırlatır.
        /// </summary>
        public void SetClipboardFileDropList(IEnumerable<string> paths)
        {
            var list = ToCollection(paths);
            RunSta(() =>
            {
                var data = new DataObject();
                data.SetFileDropList(list);
                data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes((int)DragDropEffects.Copy)));
                Clipboard.SetDataObject(data, true);
                _lastSeen = FilesSignature(list.Cast<string>());
            });
        }

        public bool TrySetClipboardFileDropListSimple(string[] paths, int attempts, int delayMs)
        {
            var list = ToCollection(paths);
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    RunSta(() =>
                    {
                        Clipboard.SetFileDropList(list);
                        _lastSeen = FilesSignature(list.Cast<string>());
                    });
                    return true;
                }
                catch
                {
                    Thread.Sleep(delayMs);
                }
            }
            return false;
        }

        private static StringCollection ToCollection(IEnumerable<string> paths)
        {
            var list = new StringCollection();
            list.AddRange((paths ?? Enumerable.Empty<string>()).ToArray());
            return list;
        }

        private static string FilesSignature(IEnumerable<string> files)
        {
            return "F:" + string.Join("\n", files);
        }

        // Dosya listesi varsa "F:...", metin varsa "T:...", pano boşsa null
        private static string ReadSignature(out string text, out string[] files)
        {
            string t = null;
            string[] f = null;
            RunSta(() =>
            {
                // Tek bir anlık görüntüden okunur; dosya listesi metinden önce gelir
                IDataObject data = Clipboard.GetDataObject();
                f = (data?.GetData(DataFormats.FileDrop) as IEnumerable)?.Cast<string>().ToArray();
                if (f == null || f.Length == 0)
                {
                    f = null;
                    t = data?.GetData(DataFormats.UnicodeText) as string;
                }
            });
            text = t;
            files = f;
            if (f != null) return FilesSignature(f);
            return string.IsNullOrEmpty(t) ? null : "T:" + t;
        }

        private static void RunSta(Action action)
        {
            Exception error = null;
            ThreadStart body = () =>
            {
                try
                {
                    lock (ClipboardLock) action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            };

            // Ana pencere açıkken onun UI thread'inde: Mono'da başka thread'lerden okunan pano zaman zaman Latin-1 ya da boş gelir
            Form owner = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.IsHandleCreated && !f.IsDisposed);
            if (owner != null && owner.InvokeRequired)
            {
                owner.Invoke(body);
            }
            else if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                body();
            }
            else
            {
                var thread = new Thread(body);
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
                thread.Join();
            }

            if (error != null) throw error;
        }
    }
}
