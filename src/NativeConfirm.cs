using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace FenviZa.Client
{
    // The yes/no question a module asks before it deletes, overwrites or abandons something: a
    // message box in the window's language, owned by the main window and shown on its UI thread.
    internal sealed class NativeConfirm : IConfirm
    {
        /// <summary>
        /// Paths listed in the question; the rest are counted.
        /// </summary>
        const int MaxListed = 12;

        readonly Func<Form> _owner;
        readonly Func<string> _lang;
        readonly string _answer;

        /// <param name="answer">"yes" or "no" answers every question without a dialog. Null reads the
        /// TEST-ONLY seam WTM_CLIENT_TEST_CONFIRM in a dev build.</param>
        public NativeConfirm(Func<Form> owner, Func<string> lang, bool dev, string answer)
        {
            _owner = owner ?? (Func<Form>)(() => null);
            _lang = lang ?? (Func<string>)(() => "en");
            _answer = answer ?? (dev ? DevEnv.Get("WTM_CLIENT_TEST_CONFIRM") : null);
        }

        public bool Ask(string kind, IList<string> paths)
        {
            int count = paths == null ? 0 : paths.Count;
            if (_answer != null)
            {
                // Anything but "yes" is a refusal, so a mistyped seam never confirms.
                bool yes = _answer == "yes";
                Log.Write("confirm: {0} ({1} path(s)) answered {2} without a dialog", kind, count, yes ? "yes" : "no");
                return yes;
            }
            string text = Text(kind, paths);
            Form owner = _owner();
            DialogResult r;
            if (owner != null && !owner.IsDisposed && owner.IsHandleCreated)
            {
                // Invoke blocks the calling thread until the question is answered; on the UI
                // thread itself the box is shown directly.
                r = DialogResult.No;
                MethodInvoker show = delegate { r = Show(owner, text); };
                if (owner.InvokeRequired) owner.Invoke(show);
                else show();
            }
            else r = Show(null, text);
            bool ok = r == DialogResult.Yes;
            Log.Write("confirm: {0} ({1} path(s)) answered {2}", kind, count, ok ? "yes" : "no");
            return ok;
        }

        static DialogResult Show(IWin32Window owner, string text)
        {
            // No is the default button: Enter never confirms by accident.
            return owner != null
                ? MessageBox.Show(owner, text, "FenviZa", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                : MessageBox.Show(text, "FenviZa", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        }

        string Text(string kind, IList<string> paths)
        {
            string q;
            switch (kind)
            {
                case "delete":
                    q = T("把下面这些移到回收站吗?", "Move these to the Recycle Bin?", "Переместить это в корзину?");
                    break;
                case "overwrite":
                    q = T("下面这些已经存在,要替换吗?旧的会移到回收站。", "These already exist. Replace them? The old copies go to the Recycle Bin.", "Это уже существует. Заменить? Старые копии попадут в корзину.");
                    break;
                case "modified":
                    q = T("下面这些在安装后被改动过,仍然要移除吗?它们会移到回收站。", "These were changed after they were installed. Remove them anyway? They go to the Recycle Bin.", "Это было изменено после установки. Всё равно удалить? Файлы попадут в корзину.");
                    break;
                case "local_close":
                    q = T("本地生成还在进行,关闭会中止它。仍然关闭吗?", "A local build is still running and closing stops it. Close anyway?", "Локальная сборка ещё идёт, закрытие её остановит. Всё равно закрыть?");
                    break;
                default:
                    q = T("继续吗?", "Continue?", "Продолжить?");
                    break;
            }
            var sb = new StringBuilder(q);
            if (paths != null && paths.Count > 0)
            {
                sb.Append("\r\n");
                for (int i = 0; i < paths.Count && i < MaxListed; i++) sb.Append("\r\n").Append(paths[i]);
                if (paths.Count > MaxListed)
                    sb.Append("\r\n").Append(string.Format(T("……还有 {0} 项", "… and {0} more", "… и ещё {0}"), paths.Count - MaxListed));
            }
            return sb.ToString();
        }

        string T(string zh, string en, string ru)
        {
            string l = _lang();
            return l == "zh" ? zh : l == "ru" ? ru : en;
        }
    }
}
