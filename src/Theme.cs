/*
 * Shared colors, fonts and factory methods for a dark look across the forms. Each factory returns
 * a new, unparented control already styled, and the caller places and sizes it. The fonts and
 * colors are static and shared by every control that uses them, so the factories never create
 * fonts of their own. Buttons come in a gold primary style and a darker secondary style. Lists
 * draw their headers themselves and leave rows to the default drawing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Pitlane
{
    internal static class Theme
    {
        public static readonly Color Bg     = Color.FromArgb(21, 23, 28);
        public static readonly Color Box    = Color.FromArgb(29, 32, 39);
        public static readonly Color Row    = Color.FromArgb(37, 41, 49);
        public static readonly Color Line   = Color.FromArgb(51, 56, 66);
        public static readonly Color Text   = Color.FromArgb(232, 232, 232);
        public static readonly Color Dim    = Color.FromArgb(154, 160, 170);
        public static readonly Color Gold   = Color.FromArgb(255, 209, 51);
        public static readonly Color Ok     = Color.FromArgb(92, 200, 106);
        public static readonly Color Warn   = Color.FromArgb(232, 168, 58);
        public static readonly Color Bad    = Color.FromArgb(255, 122, 112);
        public static readonly Font Normal  = new Font("Segoe UI", 9.75f);
        public static readonly Font Bold    = new Font("Segoe UI", 9.75f, FontStyle.Bold);
        public static readonly Font Title   = new Font("Segoe UI", 15f, FontStyle.Bold);
        public static readonly Font Brand   = new Font("Segoe UI", 17f, FontStyle.Bold);

        public static Button Button(string text, bool primary = true)
        {
            // Primary buttons are gold with near-black text; secondary ones use the Row background
            // with normal text.
            var b = new Button
            {
                Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat,
                Font = Bold, Cursor = Cursors.Hand,
                BackColor = primary ? Gold : Row,
                ForeColor = primary ? Color.FromArgb(17, 17, 17) : Theme.Text,
                Padding = new Padding(10, 3, 10, 3),
                Margin = new Padding(0, 0, 8, 0),
                UseVisualStyleBackColor = false
            };
            b.FlatAppearance.BorderSize = 0;
            // A flat button does not grey its background when disabled, so the background switches
            // to Line and goes back to the primary or secondary color when enabled again.
            b.EnabledChanged += delegate { b.BackColor = b.Enabled ? (primary ? Gold : Row) : Line; };
            return b;
        }

        public static Label Label(string text, Font font = null, Color? color = null)
        {
            // In this initializer the right-hand Text refers to the Theme.Text color, because
            // values in an object initializer resolve in the method's scope.
            return new Label
            {
                Text = text, AutoSize = true,
                Font = font ?? Normal,
                ForeColor = color ?? Text,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Each tuple becomes one column: List(("Name", 200), ("Size", 80)) gives two columns of
        /// those widths.
        /// </summary>
        public static ListView List(params (string name, int width)[] cols)
        {
            var list = new ListView
            {
                View = View.Details, FullRowSelect = true, HideSelection = false,
                MultiSelect = false, BackColor = Box, ForeColor = Text,
                BorderStyle = BorderStyle.None, Font = Normal,
                HeaderStyle = ColumnHeaderStyle.Nonclickable, OwnerDraw = true
            };
            foreach (var c in cols) list.Columns.Add(c.name, c.width);
            list.DrawColumnHeader += delegate (object s, DrawListViewColumnHeaderEventArgs e)
            {
                using (var brush = new SolidBrush(Theme.Row)) e.Graphics.FillRectangle(brush, e.Bounds);
                // The header text is inset 4 px on each side, vertically centered, and cut off
                // with an ellipsis when too wide.
                TextRenderer.DrawText(e.Graphics, e.Header.Text, Bold,
                    Rectangle.Inflate(e.Bounds, -4, 0), Dim, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            };
            // With OwnerDraw set, rows and cells would not be drawn at all without these handlers,
            // so they ask for default drawing.
            list.DrawItem += delegate (object s, DrawListViewItemEventArgs e) { e.DrawDefault = true; };
            list.DrawSubItem += delegate (object s, DrawListViewSubItemEventArgs e) { e.DrawDefault = true; };
            return list;
        }

        public static TextBox TextBox(int width) =>
            new TextBox { Width = width, BackColor = Row, ForeColor = Text, BorderStyle = BorderStyle.FixedSingle, Font = Normal };

        /// <summary>
        /// DropDownList lets the player pick only from the items, with no typing.
        /// </summary>
        public static ComboBox Combo(int width) =>
            new ComboBox { Width = width, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Row, ForeColor = Text, FlatStyle = FlatStyle.Flat, Font = Normal };
    }
}
