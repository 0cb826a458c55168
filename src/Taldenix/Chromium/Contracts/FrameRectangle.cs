/*
 * Immutable integer rectangle given by its X, Y origin plus width and height, compared by value.
 */
namespace Taldenix.Chromium.Contracts;

public sealed record FrameRectangle(int X, int Y, int Width, int Height);
