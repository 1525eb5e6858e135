// Starts the built program on the Xvfb display and uses its page as a person would, through the stand-in's Chromium.
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const fs = require('node:fs'), os = require('node:os'), path = require('node:path');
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

after(() => {
  process.kill(-app.pid);
  fs.rmSync(home, { recursive: true, force: true });
});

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
