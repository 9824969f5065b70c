// Scales the page to the window: the root font size follows the window against PlayerWindow's design size 1152×720.
function scaleUi() {
  var scale = Math.min(innerWidth / 1152, innerHeight / 720);
  document.documentElement.style.fontSize = 16 * scale + "px";
}
scaleUi();
addEventListener("resize", scaleUi);
