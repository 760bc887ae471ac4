using TorsaTec.Art.Imaging;

namespace TorsaTec.Art.People;

/// <summary>
/// One person's picture: cells of a fixed size, in sheet-row order. <see cref="FrameWidth"/>
/// and <see cref="FrameHeight"/> are the cell.
/// </summary>
public sealed record PersonStrip(
    Pixmap Picture,
    int Columns,
    int Rows,
    float[] Fps)
{
    /// <summary>
    /// Integer division: a picture width not a multiple of Columns drops the leftover pixels.
    /// </summary>
    public int FrameWidth => Picture.Width / Columns;

    /// <summary>
    /// Same for height and Rows.
    /// </summary>
    public int FrameHeight => Picture.Height / Rows;
}
