/*
 * Builds themed context menus from a color table, a renderer, an invisible separator and the menu
 * itself. The color table maps menu surfaces to shared theme colors. The renderer uses that table
 * with square corners and draws disabled text in grey. With a logo, the menu turns on its image
 * margin. On each opening it moves the invisible separator to the end and stretches it, so the
 * menu is tall enough for the logo. OnPaint then fills the left band of Padding.Left width and
 * draws the logo scaled into it, anchored to the bottom.
 */
namespace IxtaTia;

internal sealed class ColoriMenuDorlaFen : ProfessionalColorTable
{
    public override Color MenuItemSelected => Gestore.glocoloreseparatore;
    public override Color MenuItemBorder => Gestore.glocolorebordocampo;
    public override Color MenuBorder => Gestore.glocolorebordocampo;
    public override Color MenuItemSelectedGradientBegin => Gestore.glocoloreseparatore;
    public override Color MenuItemSelectedGradientEnd => Gestore.glocoloreseparatore;
    public override Color MenuItemPressedGradientBegin => Gestore.glocolorecampo;
    public override Color MenuItemPressedGradientEnd => Gestore.glocolorecampo;
    public override Color ToolStripDropDownBackground => Gestore.glocolorecampo;
    public override Color ImageMarginGradientBegin => Gestore.glocolorecampo;
    public override Color ImageMarginGradientMiddle => Gestore.glocolorecampo;
    public override Color ImageMarginGradientEnd => Gestore.glocolorecampo;
    public override Color SeparatorDark => Gestore.glocoloreseparatore;
    public override Color SeparatorLight => Gestore.glocoloreseparatore;
}

internal sealed class RendererMenuDorlaFen : ToolStripProfessionalRenderer
{
    internal RendererMenuDorlaFen() : base(new ColoriMenuDorlaFen())
    {
        RoundedEdges = false;
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items get a fixed grey of (120, 120, 130) instead of the theme text color.
        e.TextColor = e.Item.Enabled ? Gestore.glocoloretesto : Color.FromArgb(120, 120, 130);
        base.OnRenderItemText(e);
    }
}

/// <summary>
/// Paints nothing, so it only adds height to the menu.
/// </summary>
internal sealed class SpaziatoreMenuDorlaFen : ToolStripSeparator
{
    protected override void OnPaint(PaintEventArgs e)
    {
    }
}

internal sealed class MenuDorlaFen : ContextMenuStrip
{
    private const int larghezzabanda = 28;
    private readonly bool conlogo;
    private readonly Image logoband;
    private readonly SpaziatoreMenuDorlaFen spaziatore;

    internal MenuDorlaFen(bool mostralogo)
    {
        conlogo = mostralogo;
        Renderer = new RendererMenuDorlaFen();
        BackColor = Gestore.glocolorecampo;
        ForeColor = Gestore.glocoloretesto;
        Font = Gestore.glofontbase;
        ShowCheckMargin = false;
        ShowImageMargin = conlogo;
        if (conlogo)
        {
            // Image returned by Gestore.logoruotatofnz, kept for the menu's lifetime and disposed
            // with it.
            logoband = Gestore.logoruotatofnz();
            ImageScalingSize = new Size(larghezzabanda, 16);
            spaziatore = new SpaziatoreMenuDorlaFen();
            spaziatore.AutoSize = false;
            spaziatore.Size = new Size(1, 1);
        }
    }

    protected override void OnOpening(System.ComponentModel.CancelEventArgs e)
    {
        base.OnOpening(e);
        if (!conlogo || logoband == null)
        {
            return;
        }
        // Removing and re-adding keeps the spacer last, even if items were added after the
        // previous opening.
        Items.Remove(spaziatore);
        Items.Add(spaziatore);

        // Target height is the logo scaled to the band width, and the spacer supplies the
        // difference. For example: band 28, logo 56x400, scale 0.5, logo height 200. A menu of 150
        // with a 1-pixel spacer has a base of 149, so the fill is 51. A base taller than the logo
        // clamps the fill to 1.
        if (Padding.Left > 0)
        {
            float fattore = (float)Padding.Left / logoband.Width;
            int altezzalogo = (int)Math.Ceiling(logoband.Height * fattore);
            int altezzabase = Height - spaziatore.Height;
            int riempimento = altezzalogo - altezzabase;
            if (riempimento < 1)
            {
                riempimento = 1;
            }
            if (spaziatore.Height != riempimento)
            {
                spaziatore.Size = new Size(1, riempimento);
                // Relayout so the new spacer height changes the menu's size before it appears.
                PerformLayout();
            }
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!conlogo)
        {
            return;
        }

        // The band width follows the left padding. With no padding, no band or logo is drawn.
        int largarea = Padding.Left;
        if (largarea <= 0)
        {
            return;
        }

        Rectangle area = new Rectangle(0, 0, largarea, Height);
        using (Brush sfondo = new SolidBrush(Gestore.glocoloreintestazione))
        {
            e.Graphics.FillRectangle(sfondo, area);
        }

        if (logoband == null)
        {
            return;
        }

        // Scales the logo to the band width first. If that is too tall, it scales to the menu
        // height instead, narrowing the logo. For example, band 28, logo 56x400, menu 150: first
        // 28x200, then scale 0.375 gives 21x150 at the top.
        float fattore = (float)largarea / logoband.Width;
        int altezzadisegno = (int)(logoband.Height * fattore);
        int largdisegno = largarea;
        if (altezzadisegno > Height)
        {
            fattore = (float)Height / logoband.Height;
            largdisegno = (int)(logoband.Width * fattore);
            altezzadisegno = (int)(logoband.Height * fattore);
        }
        // Anchors the logo to the bottom of the band, clamped so it never starts above the top.
        int topdisegno = Height - altezzadisegno;
        if (topdisegno < 0)
        {
            topdisegno = 0;
        }
        e.Graphics.DrawImage(logoband, new Rectangle(0, topdisegno, largdisegno, altezzadisegno));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (logoband != null)
            {
                // The menu owns the logo image, so it releases it here along with the menu.
                logoband.Dispose();
            }
        }
        base.Dispose(disposing);
    }
}
