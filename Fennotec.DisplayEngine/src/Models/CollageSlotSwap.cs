namespace Fennotec.DisplayEngine.Models;

/// <summary>One slot change on the wall: the image that left the slot and the one that replaced it.</summary>
public sealed record CollageSlotSwap(int Slot, ImageItem Outgoing, ImageItem Incoming);
