// Converts Unicode Telugu into the 8-bit codes of the Anu fonts, syllable by syllable, in the font's glyph order:
// pre-placed e/ē, ra-vattu, base or ready-made glyph (with its aspiration mark), sign or pollu, vattus, vocalic r.
(() => {
  const input = document.getElementById('input'), output = document.getElementById('output');
  let map;

  const glyph = (sign, c) => map.signs[sign][c] ?? map.signs[sign][''];

  function syllable(cluster, sign) {
    const whole = cluster.join('్') + sign;
    if (whole in map.syllables) return map.syllables[whole];
    let [c, ...rest] = cluster;
    const fused = sign && map.vattus[rest.at(-1) + sign];
    if (fused) { rest = rest.slice(0, -1); sign = ''; }
    const ra = rest.includes('ర') ? map.vattus['ర'] : '';
    const vattus = rest.filter(x => x !== 'ర').map(x => map.vattus[x]).join('') + (fused || '');
    const e = sign === 'ై' ? 'ె' : sign, hook = map.hooks[c] ?? '', pre = map.pre[e]?.[c];
    let core = pre ? pre + ra + map.bodies[c] + hook
      : c + e in map.syllables ? ra + map.syllables[c + e]
      : !e || 'ుూృ'.includes(e) ? ra + map.consonants[c] + (e && e !== 'ృ' ? glyph(e, c) : '')
      : ra + map.bodies[c] + glyph(e, c) + hook;
    if (sign === 'ై') core += glyph(sign, c);
    return core + vattus + (sign === 'ృ' ? glyph(sign, c) : '');
  }

  function convert(text) {
    let out = '';
    for (let i = 0; i < text.length;) {
      if (!(text[i] in map.consonants)) { out += map.vowels[text[i]] ?? map.marks[text[i]] ?? text[i]; i++; continue; }
      const cluster = [text[i++]];
      while (text[i] === '్' && text[i + 1] in map.consonants) { cluster.push(text[i + 1]); i += 2; }
      out += syllable(cluster, text[i] in map.signs ? text[i++] : '');
    }
    return out;
  }

  const update = () => { if (map) output.value = convert(input.value); };
  fetch('/anu-mappings-final.json').then(r => r.json()).then(m => { map = m; update(); });
  input.addEventListener('input', update);
})();
