/*
 * Tracks one mouse press to tell a click from a drag and to find a double click from two plain
 * clicks. Down, Move and Up are called in that order, and Up returns true only for a second click
 * within the system double-click time and size.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrireLix {
sealed class Gesture {
    internal bool Pressed, Dragged;
    internal Point Origin;
    double lastClick = -100;
    Point lastClickPoint;
    internal void Down(Point p) { Pressed = true; Dragged = false; Origin = p; }
    /// <summary>
    /// A move of more than 5 pixels on either axis turns the press into a drag.
    /// </summary>
    internal void Move(Point p) { if (Pressed && (Math.Abs(p.X - Origin.X) > 5 || Math.Abs(p.Y - Origin.Y) > 5)) Dragged = true; }
    internal bool Up(Point p, double now) {
        if (!Pressed) return false;
        Pressed = false;
        // A drag also cancels any pending double click.
        if (Dragged) { lastClick = -100; return false; }
        bool doubleClick = now - lastClick <= SystemInformation.DoubleClickTime / 1000.0
            && Math.Abs(p.X - lastClickPoint.X) <= SystemInformation.DoubleClickSize.Width
            && Math.Abs(p.Y - lastClickPoint.Y) <= SystemInformation.DoubleClickSize.Height;
        // A matched pair resets lastClick, so a third click starts a new pair.
        lastClick = doubleClick ? -100 : now; lastClickPoint = p;
        return doubleClick;
    }
    internal void Cancel() { Pressed = false; Dragged = false; lastClick = -100; }
}
}
