// Starts the built program on the Xvfb display and uses its page as a person would, through the stand-in's Chromium.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { spawn, execFileSync } = require('node:child_process');
const fs = require('node:fs'), os = require('node:os'), path = require('node:path'), net = require('node:net');
const { chromium } = require('playwright-core');

const home = fs.mkdtempSync(path.join(os.tmpdir(), 'anu-home-'));
let app, browser, page;

before(async () => {
  app = spawn('mono', ['src/AnuNativeBridge/bin/Release/net48/UniToAnu.exe'], {
    detached: true, stdio: 'inherit', env: {
      ...process.env, HOME: home, WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS: '--no-sandbox --headless=new --remote-debugging-port=9333 ' +
        '--proxy-server=http://127.0.0.1:9 --no-first-run --disable-background-networking --disable-component-update --disable-sync'
    }
  });
  for (let i = 0; !page; i++) {
    if (i > 60) throw new Error('the program did not show its page');
    await new Promise(r => setTimeout(r, 1000));
    browser ??= await chromium.connectOverCDP('http://127.0.0.1:9333').catch(() => undefined);
    page = browser?.contexts().flatMap(c => c.pages()).find(p => p.url().includes('token='));
  }
  await page.waitForLoadState('networkidle');
});

after(() => process.kill(-app.pid));

test('start: the page shows the product version and help, and the endpoints want the token', async () => {
  const body = await page.textContent('body');
  assert.match(body, /Version 3\.0\.4/);
  assert.doesNotMatch(body, /PRO VERSION/);
  assert.match(await page.textContent('#help'), /3\.0\.4/);
  assert.equal(await page.evaluate(() => fetch('/license-status', { method: 'POST', body: '{}' }).then(r => r.status)), 404);
});

test('convert: the reference words give their Anu codes, other text passes through, clearing clears', async () => {
  const words = fs.readFileSync(path.join(__dirname, '../../shared/anu-reference.tsv'), 'utf8').split('\n')
    .map(line => line.split('\t')).filter(row => row[3] === 'word');
  assert.equal(words.length, 10);
  for (const [telugu, anu] of words) {
    await page.fill('#input', telugu);
    assert.equal(await page.inputValue('#output'), anu, telugu);
  }
  await page.fill('#input', 'మనం and 12');
  assert.equal(await page.inputValue('#output'), '=°#O and 12');
  await page.fill('#input', '');
  assert.equal(await page.inputValue('#output'), '');
});

// Does what a person does on the page and waits for the status line that answers it.
async function status(action) {
  await page.evaluate(() => { document.getElementById('status').textContent = ''; });
  await action();
  await page.waitForFunction(() => document.getElementById('status').textContent, null, { timeout: 90000 });
  return page.textContent('#status');
}

test('copy: the output goes on the clipboard; an empty output shows the program\'s error', async () => {
  await page.fill('#input', 'ధర్మం');
  assert.equal(await status(() => page.click('#copy')), 'Copied.');
  assert.equal(execFileSync('xclip', ['-o', '-selection', 'clipboard']).toString(), await page.inputValue('#output'));
  await page.fill('#input', '');
  assert.equal(await status(() => page.click('#copy')), 'Clipboard text is empty or too large.');
});

test('ocr: a chosen image fills the input and converts it; a file that is no image shows the error, and a caller that hangs up leaves the program serving', async () => {
  const png = await page.evaluate(() => {
    const canvas = Object.assign(document.createElement('canvas'), { width: 900, height: 260 }), g = canvas.getContext('2d');
    g.fillStyle = '#fff';
    g.fillRect(0, 0, 900, 260);
    g.fillStyle = '#000';
    g.font = '56px "Noto Sans Telugu"';
    g.fillText('తెలుగు భాష', 40, 90);
    g.fillText('Unicode to Anu', 40, 200);
    return canvas.toDataURL('image/png').split(',')[1];
  });
  await status(() => page.setInputFiles('#image', { name: 'scan.png', mimeType: 'image/png', buffer: Buffer.from(png, 'base64') }));
  assert.match(await page.inputValue('#input'), /Unicode to Anu/);
  const output = await page.inputValue('#output');
  assert.match(output, /Unicode to Anu/);
  assert.doesNotMatch(output, /[\u0C00-\u0C7F]/);
  const error = await status(() => page.setInputFiles('#image', { name: 'notes.txt', mimeType: 'text/plain', buffer: Buffer.from('notes') }));
  assert.match(error, /error/i);
  const token = new URL(page.url()).searchParams.get('token');
  await new Promise(resolve => net.connect(17865, '127.0.0.1', function () {
    this.write(`POST /ocr HTTP/1.1\r\nHost: 127.0.0.1\r\nOrigin: http://127.0.0.1:17865\r\nX-Anu-Token: ${token}\r\nContent-Length: 5\r\n\r\nnotes`);
    setTimeout(() => resolve(this.resetAndDestroy()), 10);
  }));
  assert.equal(await page.evaluate(() => fetch('/', { signal: AbortSignal.timeout(5000) }).then(r => r.status)), 200);
});

test('update check: shows the newer version that the update server offers, with its link', async () => {
  assert.match(await status(() => page.click('#update')), /Version 3\.1\.0 is available/);
  assert.equal(await page.getAttribute('#status a', 'href'), 'https://app.example/UnicodeToAnu-3.1.0.exe');
});

test('licence: saved signed out at load, sign-in fails here, and the program decides whether it is active', async () => {
  const saved = () => JSON.parse(fs.readFileSync(path.join(home, '.local/share/UniToAnu/license-status.json'), 'utf8'));
  assert.deepEqual([saved().authenticated, saved().active], [false, false]);
  await page.fill('#email', 'reader@example.com');
  await page.fill('#password', 'secret');
  await page.click('#signin');
  await page.waitForFunction(() => /^Sign-in failed/.test(document.getElementById('license').textContent));
  for (const [expiresAt, active] of [[Date.now() + 864e5, true], [Date.now() - 864e5, false]]) {
    await page.evaluate(state => post('/license-status', JSON.stringify(state)), { authenticated: true, email: 'reader@example.com', plan: 'pro', expiresAt });
    assert.equal(saved().active, active);
  }
});
