// Game server stand-in: the class the guide NPC joins.
export function greet(name) {
    return 'Welcome to the stand-in world, ' + name + '!';
}
