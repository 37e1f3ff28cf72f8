// Login Server stand-in: the System weapon. On the Login Server it shows a window with a Join
// button for each listed server and a friend box; on a game server, a button back to the Login
// Server. Chat /join and /login do the same.
let win = null;
let controls = [];

function control(ctrl, props) {
    Object.assign(ctrl, props);
    win.addControl(ctrl);
    controls.push(ctrl);
    return ctrl;
}

function build() {
    for (const ctrl of controls)
        ctrl.destroy();
    controls = [];
    if (win)
        win.destroy();
    win = new GuiWindowCtrl('SystemWindow');
    // Children are placed from the window's top-left: the first row starts below the 28 px title bar.
    Object.assign(win, { x: 20, y: 20, width: 340, height: 230, canmove: true });
    if (!session.onLoginServer) {
        win.height = 80;
        win.text = session.server ? session.server.name : 'Game server';
        control(new GuiButtonCtrl('SystemBack'), { x: 10, y: 38, width: 240, height: 30, text: 'Back to the Login Server' })
            .onAction = () => servers.returnToLogin();
        return;
    }
    win.text = 'Welcome, ' + session.account;
    const status = control(new GuiTextCtrl('SystemStatus'), { x: 10, y: 150, width: 290, height: 20, text: 'Loading servers...' });
    control(new GuiImageCtrl('SystemBadge'), { x: 310, y: 150, width: 16, height: 16, image: 'panel.png' });
    servers.list().then(list => {
        status.text = list.length + ' server(s); ' + friendsLine();
        list.forEach((entry, i) => control(new GuiButtonCtrl('SystemJoin' + i),
            { x: 10, y: 38 + i * 35, width: 320, height: 30, text: 'Join ' + entry.name + ' (' + entry.players + ' playing)' })
            .onAction = () => servers.connect(entry));
    }).catch(e => { status.text = 'No server list: ' + e.message; });
    const name = control(new GuiTextEditCtrl('SystemFriend'), { x: 10, y: 180, width: 200, height: 28, placeholder: 'account' });
    control(new GuiButtonCtrl('SystemAddFriend'), { x: 220, y: 180, width: 110, height: 28, text: 'Add friend' })
        .onAction = () => friends.add(name.text);
    triggerServer('weapon', 'System', 'shown', session.account);
}

function friendsLine() {
    const online = friends.list().filter(f => f.online);
    return online.length + ' friend(s) online' + (online.length ? ': ' + online.map(f => f.account).join(', ') : '');
}

function say(text) {
    const status = findGuiControl('SystemStatus');
    if (status)
        status.text = text;
}

export function onCreated() { build(); }
export function onServerChanged(server, isLoginServer) { build(); }
export function onFriendsChanged(friend) { say(friendsLine()); }
export function onFriendError(account, reason) { say(account + ': ' + reason); }
export function onPMReceived(sender) { say('PM from ' + sender.account + ': ' + openPM(sender).map(m => m.text).join(' / ')); }
export function onPMFailed(to, reason) { say('PM to ' + to + ' failed: ' + reason); }
export function onActionClientSide(...params) { say('Login Server says: ' + params.join(' ')); }

export function onPlayerChats(p, text) {
    if (text === '/login')
        servers.returnToLogin();
    else if (text === '/join')
        servers.list().then(list => list.length && servers.connect(list[0]));
}
