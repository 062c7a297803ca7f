// Places an overlay box from its [x, y, scale] on the 1920 x 1080 canvas; shared by the overlay and the setup page.
var BOX_SIZES = { player: [440, 360], projections: [420, 150], round0: [236, 126], round1: [236, 126], round2: [236, 126], round3: [236, 126], round4: [236, 126], round5: [236, 126] };

function placeBox(element, id, box, canvasScale) {
  var scale = canvasScale || 1;
  element.style.left = box[0] * scale + 'px';
  element.style.top = box[1] * scale + 'px';
  element.style.width = BOX_SIZES[id][0] + 'px';
  element.style.height = BOX_SIZES[id][1] + 'px';
  element.style.transform = 'scale(' + box[2] * scale + ')';
}
