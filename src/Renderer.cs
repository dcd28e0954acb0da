/*
 * Draws the pet for PetWindow: Render picks the picture that Motion's state calls for and poses it
 * with one transform built from Motion's pose values, and CreateIcon turns an eye picture into the
 * small icon shown on the form and in the tray. Pictures come from Assets and are used at once,
 * never kept, because Assets may dispose its frames on a later decode or a palette change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace PrireLix
{
    internal static class Renderer
    {
        /// <summary>
        /// The eye picture scaled into 32×32 with its aspect kept and a transparent margin. The
        /// handle made by GetHicon is freed once the icon has been cloned, so the caller owns and
        /// disposes the icon it gets.
        /// </summary>
        internal static Icon CreateIcon(Bitmap eye)
        {
            using (Bitmap small = new Bitmap(32, 32, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    float k = Math.Min(32f / eye.Width, 32f / eye.Height);
                    float w = eye.Width * k, h = eye.Height * k;
                    g.DrawImage(eye, (32 - w) / 2, (32 - h) / 2, w, h);
                }
                IntPtr handle = small.GetHicon();
                try
                {
                    using (Icon icon = Icon.FromHandle(handle)) { return (Icon)icon.Clone(); }
                }
                finally { Native.DestroyIcon(handle); }
            }
        }

        /// <summary>
        /// The picture is chosen as RenderNow's visual key reads the state, so a redraw happens
        /// exactly when it changes: the laugh's last frame while resting, the frame at Elapsed
        /// while playing, the blink frame since BlinkStart, otherwise the eye for Look. The size
        /// uses SizeFor's integer math, so the bitmap fits the window; where the pet is not, it
        /// stays transparent.
        /// </summary>
        internal static Bitmap Render(Assets assets, Motion motion, int scale)
        {
            Bitmap picture = motion.Resting ? assets.Frame(assets.Count - 1) :
                (motion.Playing ? assets.Frame((int)(motion.Elapsed * assets.Fps)) :
                (motion.Blinking ? assets.Blink(motion.Look, (int)((motion.Clock - motion.BlinkStart) * assets.BlinkFps)) :
                assets.Eye(motion.Look)));
            Bitmap result = new Bitmap(assets.Width * scale / 100, assets.Height * scale / 100, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                // Transforms are prepended, so the calls run from the screen inward: the scale into
                // window pixels, then the pose about the bottom centre in asset pixels, then the
                // poke's dent about the poked point, which touches the picture first.
                float centre = assets.Width / 2f, bottom = assets.Height;
                g.ScaleTransform(scale / 100f, scale / 100f);
                g.TranslateTransform(centre, bottom - (float)motion.ActionLift);
                g.RotateTransform((float)(motion.DragAngle + motion.ActionAngle));
                // A positive squash widens and flattens, a negative one stretches up; the wake
                // stretch runs over its 0.24 s as half a sine. The spin turns the pet round by
                // narrowing its width through the cosine of the spin angle.
                double squash = motion.ActionSquash + motion.Squash;
                if (motion.Waking) { squash -= 0.05 * Math.Sin(Math.PI * (motion.Clock - motion.WakeStart) / 0.24); }
                double pulse = 1 + motion.ActionPulse;
                double turn = Math.Cos(motion.ActionSpinAngle * Math.PI / 180);
                g.ScaleTransform((float)(pulse * (1 + squash) * turn), (float)(pulse * (1 - squash)));
                g.TranslateTransform(-centre, -bottom);
                double dent = 0.1 * motion.PokeAmount;
                g.TranslateTransform((float)motion.PokeX, (float)motion.PokeY);
                g.ScaleTransform((float)(1 + dent), (float)(1 - dent));
                g.TranslateTransform(-(float)motion.PokeX, -(float)motion.PokeY);
                g.DrawImage(picture, 0, 0, assets.Width, assets.Height);
            }
            return result;
        }
    }
}
