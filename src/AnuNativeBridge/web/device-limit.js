// Licence: signs in to the sign-in service, holds the account to its device limit and tells the program the state.
(() => {
  const service = 'https://YOUR_PROJECT_ID.supabase.co/auth/v1', key = 'YOUR_SUPABASE_ANON_KEY';
  const license = document.getElementById('license'), signedOut = { authenticated: false, email: '', plan: '', expiresAt: 0 };
  let device = localStorage.getItem('anu-device-id');
  if (!device) localStorage.setItem('anu-device-id', device = crypto.randomUUID());

  const report = state => post('/license-status', JSON.stringify(state)).catch(e => { license.textContent = e.message; });

  async function auth(path, init) {
    const response = await fetch(service + path, { ...init, headers: { apikey: key, 'Content-Type': 'application/json', ...init.headers } });
    const body = await response.json();
    if (!response.ok) throw new Error(body.error_description ?? body.msg ?? response.statusText);
    return body;
  }

  document.getElementById('signin').addEventListener('click', async () => {
    const email = document.getElementById('email').value, password = document.getElementById('password').value;
    license.textContent = 'Signing in…';
    try {
      const session = await auth('/token?grant_type=password', { method: 'POST', body: JSON.stringify({ email, password }) });
      const { plan = '', expiresAt = 0, deviceLimit = 1, devices = [] } = session.user.user_metadata ?? {};
      if (!devices.includes(device)) {
        if (devices.length >= deviceLimit) throw new Error('Device limit reached');
        await auth('/user', { method: 'PUT', headers: { Authorization: 'Bearer ' + session.access_token }, body: JSON.stringify({ data: { devices: [...devices, device] } }) });
      }
      await report({ authenticated: true, email, plan, expiresAt });
      license.textContent = expiresAt > Date.now() ? `${email}: ${plan} until ${new Date(expiresAt).toLocaleDateString()}` : `${email}: licence expired`;
    } catch (e) {
      await report(signedOut);
      license.textContent = 'Sign-in failed: ' + e.message;
    }
  });

  report(signedOut);
})();
