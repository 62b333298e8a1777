// Shows the tile sets that xmldata1.js describes, one table a tile set.
window.addEventListener('load', function () {
  var root = new DOMParser().parseFromString(get_xmldata1(), 'text/xml').documentElement;
  var container = document.getElementById('tilesets');
  Array.prototype.forEach.call(root.getElementsByTagName('tileset'), function (tileset) {
    var part = function (name) { return tileset.getElementsByTagName(name)[0]; };
    var settings = part('settings'), resolution = part('resolution'), position = part('position'), planes = part('planes');
    var levels = Array.prototype.map.call(tileset.getElementsByTagName('energylevel'), function (level) {
      return level.getAttribute('value') + ' V at ' + level.getAttribute('depth') + ' nm';
    });
    var rows = [
      ['Tiles', settings.getAttribute('nx') + ' x ' + settings.getAttribute('ny')],
      ['Overlap', settings.getAttribute('overlapx') + ' % x ' + settings.getAttribute('overlapy') + ' %'],
      ['Tile size', settings.getAttribute('tilehfv') + ' x ' + settings.getAttribute('tilevfv') + ' um'],
      ['Resolution', resolution.getAttribute('width') + ' x ' + resolution.getAttribute('height') + ', ' + resolution.getAttribute('bits') + ' bits'],
      ['Position', position.getAttribute('x') + ', ' + position.getAttribute('y') + ' mm, ' + position.getAttribute('scanrotation') + ' deg'],
      ['Energy levels', levels.join('; ')],
      ['Planes', planes.getAttribute('min') + ' to ' + planes.getAttribute('max')]
    ];
    var table = document.createElement('table');
    table.innerHTML = '<caption></caption>' + rows.map(function (row) {
      return '<tr><th>' + row[0] + '</th><td>' + row[1] + '</td></tr>';
    }).join('');
    table.caption.textContent = tileset.getAttribute('name');
    container.appendChild(table);
  });
});
