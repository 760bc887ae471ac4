// A point on a part sheet, in whole pixels.
global using Pt = (int X, int Y);
