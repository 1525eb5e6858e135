// Calls back into the program: copy to the clipboard, read text from an image, check for updates.
const token = new URLSearchParams(location.search).get('token') ?? '';
const status = (...parts) => document.getElementById('status').replaceChildren(...parts);

async function post(path, body, headers = {}) {
  const response = await fetch(path, { method: 'POST', body, headers: { 'X-Anu-Token': token, ...headers } });
  const text = await response.text();
  if (!response.ok) throw new Error(text);
  return text;
}

(() => {
  const input = document.getElementById('input'), output = document.getElementById('output');
  const align = document.getElementById('align'), image = document.getElementById('image');
  align.addEventListener('change', () => { output.style.textAlign = align.value; });

  document.getElementById('copy').addEventListener('click', () =>
    post('/clipboard', output.value, { 'X-Anu-Display': align.value }).then(() => status('Copied.'), e => status(e.message)));

  image.addEventListener('change', async () => {
    const file = image.files[0];
    if (!file) return;
    try {
      input.value = await post('/ocr', file, { 'X-Image-Extension': file.name.slice(file.name.lastIndexOf('.')).toLowerCase() });
      input.dispatchEvent(new Event('input'));
      status('Text read from the image.');
    } catch (e) { status(e.message); }
    image.value = '';
  });

  document.getElementById('update').addEventListener('click', async () => {
    try {
      const response = await fetch('/app-update'), info = await response.json();
      if (!response.ok) throw new Error(info.error);
      if (info.version.localeCompare('__APP_VERSION__', undefined, { numeric: true }) <= 0) return status('Unicode to Anu is up to date.');
      const link = Object.assign(document.createElement('a'), { href: info.url, target: '_blank', textContent: 'Download' });
      status(`Version ${info.version} is available: ${info.notes ?? ''} `, link);
    } catch (e) { status(e.message); }
  });
})();
