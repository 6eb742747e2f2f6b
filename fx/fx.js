// The small windows' side of the conversation: each button posts its id as the cmd, every reply
// is listed under the page, and show(reply, $) fills the page. "ready" goes once loaded.
function FX(show) {
  var W = window.chrome && window.chrome.webview;
  function post(o) { if (W) W.postMessage(o); }
  function $(id) { return document.getElementById(id); }
  function receive(d) {
    if (typeof d == 'string') try { d = JSON.parse(d); } catch (e) { return; }
    if (!d) return;
    $('raw').textContent = JSON.stringify(d, null, 1) + '\n' + $('raw').textContent;
    show(d, $);
  }
  Array.prototype.forEach.call(document.querySelectorAll('button'), function (b) { b.onclick = function () { post({ cmd: b.id }); }; });
  if (W) W.addEventListener('message', function (e) { receive(e.data); });
  post({ cmd: 'ready' });
}
