// The app page in its plainest working form: tells the shell it is ready and shows the hello.
(function () {
  var out = document.getElementById('hello');
  var w = window.chrome && window.chrome.webview;
  if (!w) { out.textContent = 'No shell here: open this page in FenviZa.'; return; }
  w.addEventListener('message', function (e) {
    var m = e.data;
    if (!m || m.t !== 'hello') return;
    out.textContent = 'Shell ' + m.shell + ', protocol ' + m.proto + (m.dev ? ', development build' : '') +
      ': ' + (m.caps || []).join(', ');
  });
  w.postMessage({ t: 'ready', proto: 2 });
})();
