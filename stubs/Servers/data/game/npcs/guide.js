// Game server stand-in: client script of the guide NPC on start.glvl.
export function onCreated() {
    this.dir = 2;   // down: an NPC's dir is the number 0-3
}

export function onPlayerEnters(p) {
    this.chat = this.greet ? this.greet(p.nick) : 'Hello, ' + p.nick + '!';
}

// Reached with: send game NpcTriggerClient {"NpcId":1,"Action":"wave","ParamsJson":"[\"everyone\"]"}
export function onActionWave(who) {
    this.chat = 'Waving at ' + who;
    this.move(2, 0, 1, 8);
}

export function onMovementFinished() {
    this.chat = 'Done.';
}
