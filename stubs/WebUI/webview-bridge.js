// Stand-in for the web UI's React build (electron-ui-react/dist-web): the bridge script the app injects into each page.
// No page runs here: the host (player/Desktop.cs) plays the pages through the WebViewHost stand-in, posting the messages
// this bridge would post ({channel, args}) and printing those Unity posts back.
(function () {
  let nextInvoke = 1;
  const post = (channel, args) => window.chrome.webview.postMessage({ channel, args });
  window.unity = {
    send: (type, payload) => post("send-to-unity", payload === undefined ? [type] : [type, payload]),
    invoke: (method, ...rest) => post("invoke", [nextInvoke++, method, ...rest]),
  };
})();
