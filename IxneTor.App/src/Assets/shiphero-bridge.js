// Injected into the ShipHero page. Reads the PACKING INSTRUCTION on the page and reports it to the
// viewer's loopback bridge; it never changes the page.
(() => {
  const config = __PACKEM_BRIDGE_CONFIG__;
  if (location.origin !== config.origin) return;
  // A second injection replaces the first.
  if (window.__packemBridge) window.__packemBridge.stop();

  const guid = '[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}';
  const hosts = config.origins.map(origin => new URL(origin).host.replace(/[.*+?^${}()|[\]\\]/g, '\\$&'));
  // Links in text: not glued to a word before, not followed by more path, a query or a fragment.
  const textLinks = new RegExp('(?<![\\w:+.-])https://(?:' + hosts.join('|') + ')/pack/view/' + guid +
    '(?![\\w~%/-]|[?#]\\S)', 'gi');
  const viewPath = new RegExp('^/pack/view/' + guid + '$');
  const pageId = Array.from(crypto.getRandomValues(new Uint8Array(16)), b => b.toString(16).padStart(2, '0')).join('');
  let socket = null, stopped = false, sequence = 0, revision = 0, signature = null, tick = 0, debounce = 0;

  // The canonical form the viewer checks: lower-case origin and the path as written.
  const canonical = value => {
    try {
      const url = new URL(value);
      return url.protocol === 'https:' && !url.search && !url.hash && config.origins.includes(url.origin) &&
        viewPath.test(url.pathname) ? url.origin + url.pathname : null;
    } catch { return null; }
  };
  const instructionName = text => text.trim().replace(/^["“”]+|["“”]+$/g, '').trim();

  // The element whose text starts with PACKING INSTRUCTION; a bare heading stands for its parent.
  const regions = () => {
    const found = new Set();
    const walker = document.createTreeWalker(document.body || document.documentElement, NodeFilter.SHOW_TEXT);
    for (let node = walker.nextNode(); node; node = walker.nextNode()) {
      const name = instructionName(node.data);
      if (!/^PACKING INSTRUCTION/i.test(name)) continue;
      let element = node.parentElement;
      if (!element || element.getClientRects().length === 0) continue;
      if (/^PACKING INSTRUCTIONS?$/i.test(name) && instructionName(element.innerText || '') === name &&
          element.parentElement) element = element.parentElement;
      found.add(element);
    }
    const all = [...found];
    return all.filter(element => !all.some(other => other !== element && other.contains(element)));
  };

  const observe = () => {
    try {
      if (document.hidden) return { kind: 'hidden', urls: [] };
      const found = regions();
      if (found.length === 0) return { kind: 'missing', urls: [] };
      if (found.length > 1) return { kind: 'ambiguous', urls: [] };
      const text = (found[0].innerText || found[0].textContent || '').trim();
      if (text.endsWith('…') || text.endsWith('...')) return { kind: 'incomplete', urls: [] };
      const urls = new Set();
      for (const match of text.match(textLinks) || []) {
        const url = canonical(match);
        if (url) urls.add(url);
      }
      for (const anchor of found[0].querySelectorAll('a[href]')) {
        const url = canonical(anchor.href);
        if (url) urls.add(url);
      }
      const sorted = [...urls].sort();
      return { kind: sorted.length === 0 ? 'no-link' : sorted.length === 1 ? 'candidate' : 'multiple', urls: sorted };
    } catch {
      return { kind: 'fault', urls: [] };
    }
  };

  // A change is sent at once in a new revision; the timer sends the state again every 500 ms, and
  // an unchanged candidate then goes as confirmed.
  const report = fromTimer => {
    if (stopped || !socket || socket.readyState !== WebSocket.OPEN) return;
    const { kind, urls } = observe();
    const current = kind + '\u001f' + urls.join('\u001f');
    const changed = current !== signature;
    if (!changed && !fromTimer) return;
    if (changed) {
      signature = current;
      revision++;
      arm();
    }
    socket.send(JSON.stringify({
      protocol: 1, pageId, sequence: ++sequence, revision, kind, urls, confirmed: !changed && kind === 'candidate'
    }));
  };
  const arm = () => {
    clearTimeout(tick);
    tick = setTimeout(() => { report(true); arm(); }, 500);
  };
  const observer = new MutationObserver(() => {
    if (!debounce) debounce = setTimeout(() => { debounce = 0; report(false); }, 50);
  });
  const onVisibility = () => report(false);

  const connect = () => {
    if (stopped) return;
    const current = new WebSocket(config.endpoint);
    socket = current;
    // Each connection starts with an unconfirmed observation.
    current.onopen = () => { signature = null; report(true); };
    current.onclose = () => {
      if (socket === current) socket = null;
      if (!stopped) setTimeout(connect, 1000);
    };
  };

  window.__packemBridge = {
    stop() {
      stopped = true;
      observer.disconnect();
      document.removeEventListener('visibilitychange', onVisibility);
      clearTimeout(tick);
      clearTimeout(debounce);
      if (socket) socket.close();
    }
  };
  observer.observe(document, { subtree: true, childList: true, characterData: true, attributes: true });
  document.addEventListener('visibilitychange', onVisibility);
  arm();
  connect();
})();
