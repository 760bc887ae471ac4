using Godot;
using System;

namespace TorsaTec.Game
{
    /// <summary>
    /// A single-child container that fits its child by uniform SCALING rather than re-laying it
    /// out: the child lays out at its FULL designed width — so paragraphs wrap at their natural
    /// measure — and is then drawn scaled to the container's width (never above 1:1, never
    /// distorted). The container reports the SCALED height as its minimum, so whatever wraps it
    /// (a ScrollContainer, say) gets exactly the room the content needs and no more.
    /// </summary>
    public partial class ScaledFit : Container
    {
        public override void _Notification(int what)
        {
            // Only the first child is fitted; any further children are left unplaced.
            if (what != NotificationSortChildren || GetChildCount() == 0
                || GetChild(0) is not Control child)
                return;

            var natural = child.GetCombinedMinimumSize();
            // A zero-width child or container would divide by zero or give a zero scale, so layout
            // waits for both to have width.
            if (natural.X < 1f || Size.X < 1f)
            {
                return;
            }

            // Never enlarges: for example, a 960px child in a 720px container scales by 0.75, and
            // in a 1200px one it stays at 1.
            var s = Math.Min(1f, Size.X / natural.X);
            // The child keeps its full natural size, so wrapping is decided at that width and
            // scaling only changes how it is drawn.
            FitChildInRect(child, new Rect2(Vector2.Zero, natural));
            child.Scale = new Vector2(s, s);

            // The floor is the scaled height, rounded up, and it only moves when it changes by
            // more than half a pixel, so the resize it triggers can't keep feeding back into itself.
            var height = Mathf.Ceil(natural.Y * s);
            // A 400px-tall child at scale 0.75 asks for a 300px floor; the width stays 0, so the
            // container never forces its parent wider.
            if (Math.Abs(CustomMinimumSize.Y - height) > 0.5f)
                CustomMinimumSize = new Vector2(0, height);
        }

        /// <summary>
        /// The reported minimum is only what the sort step last set, so before the first sort it is
        /// zero.
        /// </summary>
        public override Vector2 _GetMinimumSize() => CustomMinimumSize;

    }
}
