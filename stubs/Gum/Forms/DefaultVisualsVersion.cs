// Stand-in for the Gum UI library: the visuals version GumService.Initialize takes (not used: the
// controls always build the V3 visuals).
namespace Gum.Forms;

public enum DefaultVisualsVersion { V2 }
