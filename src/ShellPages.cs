/*
 * Builds the full HTML of the pages the shell shows in place of the UI when something goes wrong,
 * in Chinese, Russian or English. Hint picks a title and message for each HintKind and lists only
 * the non-empty facts it was handed. It emits a self-contained document with inline CSS, a custom
 * title bar and action buttons. The page does no work itself: a small script posts each button
 * click, plus a ready signal, back to the host through the WebView2 message channel, so the host
 * must handle those messages. Every input arrives as a parameter; nothing here reads files or
 * settings.
 */
using System;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace FenviZa.Client
{
    // HTML for the shell-owned pages.
    internal static class ShellPages
    {
        /// <summary>
        /// Picks one of three translations. Any lang other than "zh" or "ru", including null, gets
        /// English.
        /// </summary>
        static string T(string lang, string zh, string en, string ru)
        {
            return lang == "zh" ? zh : (lang == "ru" ? ru : en);
        }

        // The machine name of a hint, for its data-hint attribute.
        public static string KindName(HintKind kind)
        {
            // Any kind not named here maps to "not_found", matching the default message branch in
            // Hint.
            switch (kind)
            {
                case HintKind.RootMissing: return "root_missing";
                case HintKind.LoadFailed:  return "load_failed";
                case HintKind.Crashed:     return "crashed";
                case HintKind.ConfigFailed: return "config_failed";
                default: return "not_found";
            }
        }

        // Which hint to explain, and the few facts worth showing verbatim. logPath is
        // passed in rather than read here so this stays a pure string builder.
        public static string Hint(string lang, HintKind kind,
                                        string root, string page, string detail, string logPath)
        {
            // Defaults to the dev wording, so a release caller must use an overload that passes
            // false.
            return Hint(lang, kind, root, page, detail, logPath, true);
        }

        // The release client's words are release words: no developer instructions
        // on a page a player sees. `devHints` keeps the instructing text for the
        // dev build, where the reader IS the developer.
        public static string Hint(string lang, HintKind kind,
                                        string root, string page, string detail, string logPath,
                                        bool devHints)
        {
            // Leaves version null, which drops the Version row.
            return Hint(lang, kind, root, page, detail, logPath, devHints, null);
        }

        // `version`, when given, shows the client version.
        public static string Hint(string lang, HintKind kind,
                                        string root, string page, string detail, string logPath,
                                        bool devHints, string version)
        {
            string title, body;
            // Only RootMissing varies with devHints. The default branch also serves any kind
            // without its own case.
            switch (kind)
            {
                // Its message points to Try again and reinstalling, and it is the kind that gets a
                // Quit button below.
                case HintKind.ConfigFailed:
                    title = T(lang, "程序没能正常启动", "The app didn't start properly", "Приложение не запустилось как следует");
                    body = T(lang, "启动时出了点问题,界面暂时打不开。请点「重试」;如果反复出现,请重新安装 FenviZa,或把日志发给我们。",
                        "Something went wrong during startup, so the interface can't open yet. Click Try again; if it keeps happening, reinstall FenviZa or send us the log.",
                        "При запуске что-то пошло не так, поэтому интерфейс пока не открывается. Нажмите «Повторить»; если ошибка повторяется, переустановите FenviZa или пришлите нам журнал.");
                    break;
                case HintKind.RootMissing:
                    title = T(lang, "找不到界面目录", "UI folder not found", "Папка интерфейса не найдена");
                    body = devHints
                        ? T(lang, "没有找到界面文件夹。请用 --root 指定目录,或把界面放进程序旁边的 ui 文件夹。",
                            "The app couldn't find its interface folder. Pass one with --root, or put the interface in the ui folder next to the app.",
                            "Приложение не нашло папку с интерфейсом. Укажите её через --root или положите интерфейс в папку ui рядом с программой.")
                        : T(lang, "程序的界面文件不完整。请重新安装 FenviZa。",
                            "Some of the app's interface files are missing. Please reinstall FenviZa.",
                            "Не хватает файлов интерфейса приложения. Переустановите FenviZa.");
                    break;
                case HintKind.LoadFailed:
                    title = T(lang, "页面没能打开", "The page didn't load", "Страница не открылась");
                    body = T(lang, "加载这个页面时出错了。按 F5 重试;如果反复出现,请查看日志。",
                        "Something went wrong while loading this page. Press F5 to try again; if it keeps happening, check the log.",
                        "При загрузке страницы произошла ошибка. Нажмите F5, чтобы попробовать ещё раз; если ошибка повторяется, загляните в журнал.");
                    break;
                case HintKind.Crashed:
                    title = T(lang, "页面意外停止了", "The page stopped unexpectedly", "Страница неожиданно закрылась");
                    body = T(lang, "显示页面的进程退出了。按 F5 重新打开。",
                        "The process that was showing this page exited. Press F5 to open it again.",
                        "Процесс, который показывал страницу, завершился. Нажмите F5, чтобы открыть её снова.");
                    break;
                default:
                    title = T(lang, "页面不存在", "Page not found", "Страница не найдена");
                    body = T(lang, "界面目录里还没有这个页面。如果它还在制作中,做好后按 F5 重试即可。",
                        "This page isn't in the UI folder yet. If it's still being made, press F5 to try again once it's there.",
                        "Этой страницы пока нет в папке интерфейса. Если её ещё делают, нажмите F5, когда она появится.");
                    break;
            }
            string foldLbl = T(lang, "界面目录", "UI folder", "Папка интерфейса");
            string pageLbl = T(lang, "页面", "Page", "Страница");
            string detLbl = T(lang, "详情", "Details", "Подробности");
            string logLbl = T(lang, "日志", "Log", "Журнал");
            string versLbl = T(lang, "版本", "Version", "Версия");
            string retryLbl = T(lang, "重试", "Try again", "Повторить");
            string galLbl = T(lang, "回到画廊", "Back to gallery", "К галерее");
            string exitLbl = T(lang, "退出", "Quit", "Выйти");
            // ConfigFailed replaces the gallery button with Quit, whatever devHints says.
            bool configBroken = kind == HintKind.ConfigFailed;
            string lblMin = T(lang, "最小化", "Minimize", "Свернуть");
            string lblMax = T(lang, "最大化", "Maximize", "Развернуть");
            string lblClose = T(lang, "关闭", "Close", "Закрыть");

            // The lang attribute uses a region tag for Chinese. Every other value mirrors T's
            // fallback to English.
            string htmlLang = lang == "zh" ? "zh-CN" : (lang == "ru" ? "ru" : "en");
            // Each fact becomes a row only when non-empty, always in the order folder, page,
            // details, version, log. With none at all, the dl is left out. Example: given only
            // page "home" and a logPath, there are two rows, Page then Log.
            var rows = new StringBuilder();
            if (!string.IsNullOrEmpty(root)) rows.Append(Row(foldLbl, root));
            if (!string.IsNullOrEmpty(page)) rows.Append(Row(pageLbl, page));
            if (!string.IsNullOrEmpty(detail)) rows.Append(Row(detLbl, detail));
            if (!string.IsNullOrEmpty(version)) rows.Append(Row(versLbl, version));
            if (!string.IsNullOrEmpty(logPath)) rows.Append(Row(logLbl, logPath));

            var s = new StringBuilder();
            // data-hint exposes the kind as its KindName string on the root element, alongside the
            // language.
            s.Append("<!doctype html><html lang=\"").Append(htmlLang).Append("\" data-hint=\"").Append(KindName(kind)).Append("\"><head><meta charset=\"utf-8\">");
            s.Append("<title>FenviZa</title><style>");
            // All styling is inline, so the page needs nothing beyond this string. It fixes a dark
            // scheme and hides body overflow, so anything taller than the window is clipped.
            s.Append(":root{color-scheme:dark}*{box-sizing:border-box;margin:0}");
            s.Append("html,body{height:100%}body{background:#0a0c0f;color:#e8e4da;");
            s.Append("font:14px/1.55 \"Segoe UI Variable Text\",\"Segoe UI\",\"Microsoft YaHei UI\",sans-serif;");
            s.Append("display:flex;flex-direction:column;overflow:hidden}");
            s.Append(".bar{height:40px;flex:none;display:flex;align-items:center;gap:10px;padding-left:14px;");
            // The bar is marked as a window drag region. The .wb buttons opt back out so their
            // clicks reach the page.
            s.Append("-webkit-app-region:drag;app-region:drag;user-select:none;border-bottom:1px solid #1f242e}");
            s.Append(".bar b{font:600 13px \"Bahnschrift\",\"Segoe UI\",\"Microsoft YaHei UI\",sans-serif;letter-spacing:.04em;color:#cfc8b8}");
            s.Append(".sp{flex:1}.wb{-webkit-app-region:no-drag;app-region:no-drag;width:46px;height:40px;border:0;background:transparent;color:#cfc8b8;display:grid;place-items:center;cursor:default}");
            s.Append(".wb:hover{background:#1b2029}.wb.x:hover{background:#c0392b;color:#fff}.wb:focus-visible{outline:2px solid #d5a651;outline-offset:-2px}");
            s.Append("main{flex:1;display:grid;place-items:center;padding:24px}.card{max-width:640px;width:100%;background:#161a22;border:1px solid #242a35;border-radius:10px;padding:28px 30px}");
            s.Append("h1{font:600 22px \"Bahnschrift\",\"Segoe UI\",\"Microsoft YaHei UI\",sans-serif;margin-bottom:8px}p{color:#b9b3a6}");
            // Values in dd may break anywhere, so long paths wrap instead of widening the card.
            s.Append("dl{margin:18px 0 0;display:grid;grid-template-columns:max-content 1fr;gap:6px 14px;font-size:12.5px}dt{color:#8d877b}dd{font-family:\"Cascadia Mono\",Consolas,\"Microsoft YaHei UI\",monospace;color:#d9d3c5;word-break:break-all}");
            s.Append(".acts{display:flex;gap:10px;flex-wrap:wrap;margin-top:22px}button.a{font:inherit;border-radius:7px;padding:8px 16px;border:1px solid #3a3326;background:#211d15;color:#e8d3a6;cursor:pointer}");
            s.Append("button.a.p{background:#d5a651;border-color:#d5a651;color:#17130b;font-weight:600}button.a:hover{filter:brightness(1.12)}button.a:focus-visible{outline:2px solid #e8e4da;outline-offset:2px}kbd{font:11px \"Cascadia Mono\",Consolas,monospace;opacity:.7;margin-left:6px}");
            s.Append("</style></head><body>");
            s.Append("<div class=\"bar\"><svg width=\"18\" height=\"20\" viewBox=\"0 0 18 20\" aria-hidden=\"true\"><path d=\"M9 1l7.5 4.3v9.4L9 19 1.5 14.7V5.3z\" fill=\"#2a2419\" stroke=\"#d5a651\" stroke-width=\"1.4\"/><path d=\"M6.5 6.8L10.3 10 6.5 13.2\" fill=\"none\" stroke=\"#e2702a\" stroke-width=\"1.8\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/></svg><b>FenviZa</b><span class=\"sp\"></span>");
            // The three caption buttons carry the data-a actions minimize, toggleMax and close,
            // which the script posts as win messages. Each label is used for both aria-label and
            // title.
            s.Append("<button class=\"wb\" data-a=\"minimize\" aria-label=\"").Append(AppWeb.Html(lblMin)).Append("\" title=\"").Append(AppWeb.Html(lblMin)).Append("\"><svg width=\"10\" height=\"10\"><path d=\"M0 5h10\" stroke=\"currentColor\"/></svg></button>");
            s.Append("<button class=\"wb\" data-a=\"toggleMax\" aria-label=\"").Append(AppWeb.Html(lblMax)).Append("\" title=\"").Append(AppWeb.Html(lblMax)).Append("\"><svg width=\"10\" height=\"10\"><rect x=\".5\" y=\".5\" width=\"9\" height=\"9\" fill=\"none\" stroke=\"currentColor\"/></svg></button>");
            s.Append("<button class=\"wb x\" data-a=\"close\" aria-label=\"").Append(AppWeb.Html(lblClose)).Append("\" title=\"").Append(AppWeb.Html(lblClose)).Append("\"><svg width=\"10\" height=\"10\"><path d=\"M0 0l10 10M10 0L0 10\" stroke=\"currentColor\"/></svg></button></div>");
            // role=alert makes assistive technology announce the card. The title and body go
            // through AppWeb.Html, like every other label here.
            s.Append("<main><div class=\"card\" role=\"alert\"><h1>").Append(AppWeb.Html(title)).Append("</h1><p>").Append(AppWeb.Html(body)).Append("</p>");
            if (rows.Length > 0) s.Append("<dl>").Append(rows).Append("</dl>");
            // Retry is always present and styled as the primary action. The F5 kbd is only a
            // label: this page has no key handler.
            s.Append("<div class=\"acts\"><button class=\"a p\" data-s=\"retry\">").Append(AppWeb.Html(retryLbl)).Append("<kbd>F5</kbd></button>");
            // The second button is Quit for ConfigFailed and the gallery link in a dev build
            // otherwise. A release hint of any other kind gets no second button at all.
            if (configBroken)
                s.Append("<button class=\"a\" data-s=\"exit\">").Append(AppWeb.Html(exitLbl)).Append("</button>");
            else if (devHints)
                s.Append("<button class=\"a\" data-s=\"gallery\">").Append(AppWeb.Html(galLbl)).Append("<kbd>Ctrl+Shift+G</kbd></button>");
            s.Append("</div></div></main>");
            // Fixed strings only; data-a and data-s never carry page content.
            s.Append("<script>(function(){var w=window.chrome&&window.chrome.webview;function post(m){if(w)w.postMessage(m)}");
            // One delegated listener handles every button; closest('button') lets a click on the
            // inner svg still count. A data-a button posts {t:'win'} and a data-s button posts
            // {t:'shell'}, with the a field carrying the attribute's fixed value.
            s.Append("document.addEventListener('click',function(e){var b=e.target.closest('button');if(!b)return;if(b.dataset.a)post({t:'win',a:b.dataset.a});if(b.dataset.s)post({t:'shell',a:b.dataset.s});});");
            // Runs after the listener is attached, so the ready attribute and message only appear
            // once clicks can be posted.
            s.Append("document.documentElement.setAttribute('data-wtm-ready','1');post({t:'ready'});})();</script>");
            s.Append("</body></html>");
            // The result is one string with no external references besides the fonts named in the
            // CSS, which fall back to sans-serif or monospace.
            return s.ToString();
        }

        /// <summary>
        /// Both the label and the value pass through AppWeb.Html, since values such as paths and
        /// details come from the caller.
        /// </summary>
        static string Row(string k, string v) { return "<dt>" + AppWeb.Html(k) + "</dt><dd>" + AppWeb.Html(v) + "</dd>"; }

    }
}
