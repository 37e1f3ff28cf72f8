// Game server stand-in: a game weapon. Keys: L toggles the lamp light; chat /items fetches and
// queries the items collection, /ping triggers the server.
let lit = false;
let greeted = false;

export function onCreated() {
    client.visits = (client.visits ?? 0) + 1;
    echo('Lamp: visit ' + client.visits + ', gold ' + clientr.gold + '. ' + serverr.motd);
    collection('news').on('reset', () => echo('news: ' + collection('news').keys().length + ' item(s)'));
    const label = findimg(1);
    label.text = 'Lamp: press L';
    label.screen = true;
    label.x = 8;
    label.y = 108;
}

// Said once the player stands on a level: onCreated can run before the join places the player,
// and that placement counts as a move, which clears the bubble.
export function onUpdate() {
    if (greeted || !player.level)
        return;
    greeted = true;
    player.chat = 'Press L for light';
}

export function onKeyPressed(key) {
    if (key !== 'L')
        return;
    lit = !lit;
    if (lit) setambient(60, 60, 90); else resetambient();
    findimg(1).text = lit ? 'Lamp: lit' : 'Lamp: press L';
}

export function onPlayerChats(p, text) {
    if (p.id !== player.id)
        return;
    if (text === '/ping')
        triggerServer('weapon', 'Lamp', 'ping', player.level);
    if (text === '/items') {
        collection('items').fetch(['apple', 'pear'])
            .then(([apple, pear]) => echo('apple ' + JSON.stringify(apple) + ', pear ' + JSON.stringify(pear)));
        collection('items').query({ where: 'price < ?', params: [20] })
            .then(rows => echo('cheap: ' + rows.map(r => r.record.name).join(', ')))
            .catch(e => echo('query failed: ' + e.message));
    }
}

// Reached with: send game TriggerClient {"ScriptType":"weapon","Name":"Lamp","ParamsJson":"[\"hi\"]"}
export function onActionClientSide(...params) {
    player.chat = 'Server says: ' + params.join(' ');
}
