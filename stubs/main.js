// Stand-in for the 六青小站直播桥 blivechat plugin script, which is built outside this project and
// can't be had here. It forwards no messages; it only reports to the paired site once a minute.
const fs = require('fs'), https = require('https');
const p = JSON.parse(fs.readFileSync(__dirname + '/lanririx-pairing.json', 'utf8'));
const report = () => https.request(p.site.replace(/\/$/, '') + '/api/live-bridge/report', { method: 'POST', headers: { Authorization: 'Bearer ' + p.token } })
  .on('error', e => console.error(e.message)).end();
report(); setInterval(report, 60000);
