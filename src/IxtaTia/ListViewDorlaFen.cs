/*
 * Details-view list that is drawn by hand. Headers are filled with the header color and get
 * centered bold accent text. Each cell is painted by OnDrawSubItem with its own background, an
 * optional icon in the first column and text that ends in an ellipsis when cut off. OnDrawItem
 * draws nothing, so cell painting covers every column of the row. adattacolonnefnz sizes every
 * column but the last to its content and gives the last one the leftover width.
 */
using System.Runtime.InteropServices;

namespace IxtaTia;

internal sealed class ListViewDorlaFen : ListView
{
    private const int larghezzaicona = 30;
    private const int margineorizzontale = 6;

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint finestra, string sottoapp, string sottoid);

    internal ListViewDorlaFen()
    {
        OwnerDraw = true;
        View = View.Details;
        FullRowSelect = true;
        HideSelection = false;
        MultiSelect = false;
        DoubleBuffered = true;
        ShowItemToolTips = false;
        BorderStyle = BorderStyle.None;
        BackColor = Gestore.glocolorearea;
        ForeColor = Gestore.glocoloretesto;
        Font = Gestore.glofontbase;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Empty theme strings turn off visual styles for this control. If uxtheme.dll is missing,
        // the error is swallowed and the list keeps its default look.
        try { SetWindowTheme(Handle, "", ""); } catch (DllNotFoundException) { }
    }

    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
    {
        using (Brush sfondo = new SolidBrush(Gestore.glocoloreintestazione))
        {
            e.Graphics.FillRectangle(sfondo, e.Bounds);
        }
        TextRenderer.DrawText(e.Graphics, e.Header.Text, Gestore.glofontgrassetto, e.Bounds, Gestore.glocoloreaccento,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }

    protected override void OnDrawItem(DrawListViewItemEventArgs e)
    {
        e.DrawDefault = false;
    }

    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
    {
        // Selected rows use the separator color as their background; all other rows use the area
        // color.
        using (Brush sfondo = new SolidBrush(e.Item.Selected ? Gestore.glocoloreseparatore : Gestore.glocolorearea))
        {
            e.Graphics.FillRectangle(sfondo, e.Bounds);
        }

        Rectangle area = e.Bounds;
        int x = area.Left + margineorizzontale;

        // The icon is drawn only in column 0, and only when the item's image index is valid. It is
        // centered vertically, and the text then moves 30 pixels right. For a cell starting at x =
        // 100, the icon goes at 106 and the text at 136.
        if (e.ColumnIndex == 0 && e.Item.ImageList != null && e.Item.ImageIndex >= 0 && e.Item.ImageIndex < e.Item.ImageList.Images.Count)
        {
            int y = area.Top + (area.Height - e.Item.ImageList.ImageSize.Height) / 2;
            e.Item.ImageList.Draw(e.Graphics, x, y, e.Item.ImageIndex);
            x += larghezzaicona;
        }

        // Gray text is kept only when the item's ForeColor is exactly Color.Gray. Any other item
        // color becomes the theme text color, and selection always forces white.
        Color colore = e.Item.ForeColor == Color.Gray ? Color.Gray : Gestore.glocoloretesto;
        if (e.Item.Selected)
        {
            colore = Color.White;
        }

        // The width is clamped at 0, so a cell narrower than its margins or icon never yields a
        // negative rectangle.
        Rectangle testo = new(x, area.Top, Math.Max(0, area.Right - x - margineorizzontale), area.Height);
        TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, testo, colore,
            TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }

    /// <summary>Ridimensiona le colonne perche' l'ultima occupi lo spazio che resta libero e il contenuto non resti compresso.</summary>
    internal void adattacolonnefnz()
    {
        // Without a handle or columns there is nothing to measure or resize.
        if (!IsHandleCreated || Columns.Count == 0)
        {
            return;
        }

        int ultima = Columns.Count - 1;
        int usato = 0;
        for (int indice = 0; indice < ultima; indice++)
        {
            AutoResizeColumn(indice, ColumnHeaderAutoResizeStyle.ColumnContent);
            // Floor is the bold header title width plus 12, plus 30 more in column 0 for the icon.
            // This keeps a column from shrinking below its title even when its content is shorter.
            int minimo = TextRenderer.MeasureText(Columns[indice].Text, Gestore.glofontgrassetto).Width + 12;
            if (indice == 0)
            {
                minimo += larghezzaicona;
            }
            if (Columns[indice].Width < minimo)
            {
                Columns[indice].Width = minimo;
            }
            usato += Columns[indice].Width;
        }

        // Example: a client width of 600 with 380 used gives the last column 220. With 520 used,
        // it gets the 120-pixel floor instead.
        int rimanente = ClientSize.Width - usato;
        Columns[ultima].Width = Math.Max(120, rimanente);
        Invalidate();
    }
}
