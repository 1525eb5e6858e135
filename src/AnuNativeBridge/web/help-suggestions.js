(() => {
  const list = document.createElement('ul');
  list.id = 'help';
  for (const tip of [
    'Type or paste Unicode Telugu into the first box.',
    'Copy, then paste into a page set in an Anu font.',
    'Choose a scanned image to read its text.',
    'Check for updates: this is Unicode to Anu __APP_VERSION__.'
  ]) list.appendChild(document.createElement('li')).textContent = tip;
  document.body.insertBefore(list, document.querySelector('footer'));
})();
