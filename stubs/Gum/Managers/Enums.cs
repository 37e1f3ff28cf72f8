// Stand-in for the Gum UI library: children layout and texture addressing.
namespace Gum.Managers;

/// <summary>Regular: children are placed by their own X/Y (the only layout here).</summary>
public enum ChildrenLayout { Regular }

public enum TextureAddress { EntireTexture, Custom }
