// Stand-in for the downloaded Trakr web app, which can't be had here.
// `node src/server.js --pro` is the Pro server, `node src/server.js` the timesheet; both listen on TRACKER_PORT.
const http = require('http');
const which = process.argv.includes('--pro') ? 'Trakr Pro server' : 'Trakr timesheet';
http.createServer((req, res) => {
  res.writeHead(200, { 'Content-Type': 'text/html' });
  res.end(`<!doctype html><title>${which}</title><h1>${which}</h1>\n`);
}).listen(Number(process.env.TRACKER_PORT), '127.0.0.1');
