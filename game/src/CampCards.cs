/*
 * Builds Godot control trees for career cards: small role and gold badges, the partner card sheet,
 * and the card strip for a training session. Sheet reads one CardView from the run and stacks its
 * lines into a VBoxContainer, and it builds most effect and story lines through Row. Row picks its
 * box, star, bond chip and ink from the gold, on and from flags. Wording and colours come from
 * CareerCardLook, CardEffects and GameText, so this class only arranges boxes. The containers it
 * creates set MouseFilter to Ignore, so they don't take mouse events.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorsaTec.Career;

namespace TorsaTec.Game;

/// <summary>
/// Cartas no campo: o selo do papel, a ficha da carta do parceiro e a linha das cartas da sessão de
/// treino. Conteúdo em <see cref="CardView"/>, nomes em <see cref="CardEffects"/>, papéis em
/// <see cref="CardRoles"/>.
/// <para/>
/// Texto e paleta em <see cref="CareerCardLook"/>. Aqui fica o que é Godot: as caixas.
/// </summary>
public static class CampCards
{
    /// <summary>Selo do papel da carta, em letra clara sobre um fundo da cor do papel.</summary>
    /// <param name="size">Tamanho da letra. Os selos aparecem pequenos, os cabeçalhos da ficha grandes.</param>
    public static PanelContainer RoleTag(string role, int size = 12, Font font = null)
    {
        PanelContainer tag = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear,
        };
        // The fourth Box argument switches from 5 to 9 at size 18, so the 15-point tag in Sheet
        // gets 5 and an 18-point or larger header gets 9.
        tag.AddThemeStyleboxOverride("panel",
            CareerTheme.Box(CareerCardLook.RoleColor(role), null, size >= 18 ? 9 : 5, 1, false, 4));
        // A null font falls back to CareerTheme.Label.
        Label label = CareerTheme.Text(CareerCardLook.RoleText(role), font ?? CareerTheme.Label, size, CareerCardLook.RoleInk);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        tag.AddChild(label);
        return tag;
    }

    /// <summary>
    /// Marca dourada: uma estrela e o texto ao lado, do tamanho pedido.
    /// </summary>
    public static PanelContainer GoldChip(string text, int size = 22)
    {
        PanelContainer chip = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        chip.AddThemeStyleboxOverride("panel",
            CareerTheme.Box(CareerCardLook.Gold, CareerCardLook.GoldDeep, 9, 1, true));
        HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        chip.AddChild(row);
        // The star is a square the same size as the text, so the default 22 gives a 22 by 22 star
        // beside 22-point text.
        row.AddChild(new CareerGoldStar
        {
            Fill = CareerCardLook.GoldDeep,
            CustomMinimumSize = new Vector2(size, size),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        });
        row.AddChild(CareerTheme.Text(text, CareerTheme.Label, size, CareerCardLook.GoldInk));
        return chip;
    }

    /// <summary>
    /// A ficha da carta do parceiro: papel, efeitos, linhas da história, crescimento e dicas.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S138:Functions should not have too many lines of code", Justification = "Godot")]
    public static Control Sheet(CareerRun run, int j)
    {
        // The same index j is passed to StoryGiven below, so both calls must refer to the same
        // partner slot.
        CardView card = run.PartnerCard(j);
        VBoxContainer v = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(540, 0),
        };
        v.AddThemeConstantOverride("separation", 3);

        // Only cards with Own set get the role line, tag chip, hold line and boost line; other
        // cards start straight at the effect rows.
        if (card.Own)
        {
            // Papel da carta e a explicação dele na mesma linha.
            HBoxContainer status = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
            status.AddThemeConstantOverride("separation", 8);
            v.AddChild(status);
            PanelContainer role = RoleTag(card.Role, 15);
            role.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            status.AddChild(role);
            Label roleTip = CareerTheme.Text(CardRoles.Tip(card.Role), CareerTheme.Label, 15, CareerTheme.Ink);
            roleTip.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            status.AddChild(roleTip);

            if (CareerCardLook.ShowsTag(card))
            {
                Control tag = CareerCardLook.TagChip(card, run.Content, 13);
                tag.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
                status.AddChild(tag);

                // TagLine and BoostLine can return null, and a null line adds nothing to the
                // sheet.
                string hold = CareerCardLook.TagLine(card, run.Content);
                if (hold is not null)
                {
                    Label h = CareerTheme.Text(hold, CareerTheme.LabelSemi, 14, CareerTheme.Muted);
                    h.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                    v.AddChild(h);
                }

                string bonus = CareerCardLook.BoostLine(card);
                if (bonus is not null)
                {
                    KeywordLine b = KeywordLine.Of(bonus, CareerTheme.LabelSemi, CareerTheme.Size(14), CareerTheme.Ink);
                    b.SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill;
                    v.AddChild(b);
                }
            }
        }

        // These three rows always pass on as true and from as 0, so they are never muted and never
        // get a bond chip.
        Row(v, CardEffects.TrainingName, CardView.Percent(card.TrainingH), CardEffects.TrainingTip, true, 0);
        Row(v, CardEffects.BondTrainingName, CardView.Percent(card.BondTrainingH), CardEffects.BondTrainingTip, true, 0);
        Row(v, CardEffects.StartName, card.StartGauge.ToString(System.Globalization.CultureInfo.InvariantCulture), CardEffects.StartTip, true, 0);

        // The raised text is computed once for the whole loop; evolved effects are skipped, so
        // they get no row.
        string raised = CareerCardLook.RaisedLine(card, run.Pack);
        foreach (CardLine line in card.Effects.Where(e => !e.Evolved))
        {
            // The raised prefix wins over the perk wording. A line that is both Raised and Perk
            // shows the perk text only when RaisedLine returned null.
            Row(v, line.Name, line.Text,
                line.Raised && raised is not null ? raised + ". " + line.Tip
                    : line.Perk ? $"{GameText.Get("career.card.perk")}. {line.Tip} {GameText.Get("career.card.perk-tip")}"
                    : line.Tip,
                line.On, line.From);
        }

        // Names returns a lookup from skill to display name, used here for row labels and passed
        // to StoryRowTip.
        var names = CareerCardLook.Names(run.Pack);
        IReadOnlyList<StoryHint> given = run.StoryGiven(j);
        foreach (CardStoryLine s in card.Story)
        {
            // Only the first hint for the same skill counts, and a match only switches the tip
            // font in Row.
            StoryHint hint = given.FirstOrDefault(h => h.Skill == s.Skill);
            Row(v, names(s.Skill), $"+{s.Levels}",
                CareerCardLook.StoryRowTip(s, card, names, given),
                s.On, s.From, s.Gold, given: hint is not null);
        }

        // Growth is told whether this partner has given any story hint at all.
        foreach (string line in CareerCardLook.Growth(card, run.Content, run.Pack, given.Count > 0))
        {
            KeywordLine g = KeywordLine.Of(line, CareerTheme.Label, CareerTheme.Size(15), CareerTheme.Ink);
            g.SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill;
            v.AddChild(g);
        }

        if (card.Hints.Count > 0)
        {
            // The hint skills are turned into display names and joined by GameText.List into one
            // wrapped, muted line.
            Label hints = CareerTheme.Text(GameText.Format("camp.tip.card.hints",
                CampExplain.Args(("skills", GameText.List(card.Hints.Select(h => CareerCardLook.SkillName(run.Pack, h)).ToList())))),
                CareerTheme.LabelSemi, 14, CareerTheme.Muted);
            hints.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            v.AddChild(hints);
        }

        return v;
    }

    /// <summary>
    /// Uma linha da ficha: nome, valor e dica. <paramref name="tip"/> já vem pronto. A cor já carrega
    /// o sim e o não.
    /// </summary>
    static void Row(VBoxContainer into, string name, string value, string tip, bool on, int from,
        bool gold = false, bool given = false)
    {
        PanelContainer row = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // Gold rows use the gold box with a deep gold border, and all other rows use the plain
        // inset box.
        row.AddThemeStyleboxOverride("panel", gold
            ? CareerTheme.Box(CareerCardLook.Gold, CareerCardLook.GoldDeep, 8, 1, false, 5)
            : CareerTheme.Box(CareerTheme.Inset, null, 8, 1, false, 5));
        HBoxContainer h = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        h.AddThemeConstantOverride("separation", 8);
        row.AddChild(h);

        // Gold takes priority over on, so a gold row keeps gold ink even when it is off.
        Color ink = gold ? CareerCardLook.GoldInk : on ? CareerTheme.Ink : CareerTheme.Muted;

        // Estrela, nome e nível de vínculo juntos num bloco só.
        HBoxContainer tag = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(176, 0),
        };
        tag.AddThemeConstantOverride("separation", 4);
        h.AddChild(tag);

        if (gold)
        {
            tag.AddChild(new CareerGoldStar
            {
                Fill = CareerCardLook.GoldDeep,
                CustomMinimumSize = new Vector2(16, 16),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            });
        }

        Label n = CareerTheme.Text(name, CareerTheme.Label, 15, ink);
        n.SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill;
        n.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        n.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        tag.AddChild(n);

        // The bond chip appears only on an off row with a level above 1. For example, from 3 shows
        // the chip with level 3, while from 1 or 0 shows nothing.
        if (!on && from > 1)
        {
            PanelContainer bond = CareerTheme.Chip(GameText.Format("camp.tip.card.bond", CampExplain.Args(("level", from))),
                CareerTheme.FrameMid, 12, CareerTheme.Ink, 5);
            bond.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            tag.AddChild(bond);
        }

        // The 176-wide name block and the 54-wide right-aligned value keep the values in one
        // column across rows.
        Label n2 = CareerTheme.Text(value, CareerTheme.Data, 16, ink);
        n2.CustomMinimumSize = new Vector2(54, 0);
        n2.HorizontalAlignment = HorizontalAlignment.Right;
        n2.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        h.AddChild(n2);

        // A given hint uses CareerTheme.Label instead of LabelSemi, which sets it apart from the
        // other rows.
        Label d = CareerTheme.Text(tip, given ? CareerTheme.Label : CareerTheme.LabelSemi,
            14, gold ? CareerCardLook.GoldInk : CareerTheme.Muted);
        d.SizeFlagsHorizontal = Control.SizeFlags.Expand | Control.SizeFlags.Fill;
        d.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        d.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        h.AddChild(d);

        // The row is added to the sheet only after all of its children are built.
        into.AddChild(row);
    }

    /// <summary>
    /// As cartas da sessão no painel do Treino: um rótulo, a linha das cartas e, embaixo, o resto
    /// da explicação. Nada aparece se a sessão não tem cartas.
    /// </summary>
    public static void Session(VBoxContainer into, SessionCards cards)
    {
        // A null or empty session adds nothing, and neither does a session whose summary line is
        // null.
        if (cards is null || !cards.Any)
        {
            return;
        }

        string line = CareerCardLook.Session(cards);
        if (line is null)
        {
            return;
        }

        HBoxContainer row = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        into.AddChild(row);
        PanelContainer tag = CareerTheme.Chip(GameText.Get("camp.tip.card.cards"), CareerTheme.Inset,
            15, CareerTheme.Muted, 9);
        tag.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        row.AddChild(tag);
        Label l = CareerTheme.Text(line, CareerTheme.Label, 16, CareerTheme.Ink);
        l.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(l);
        // The first line of SessionTip is dropped because the row above already shows the summary.
        // For example, "A\nB\nC" leaves "B\nC", and a single-line tip leaves an empty label that
        // is still added.
        Label detail = CareerTheme.Text(string.Join("\n", CareerCardLook.SessionTip(cards).Split('\n').Skip(1)),
            CareerTheme.LabelSemi, 14, CareerTheme.Muted);
        detail.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        into.AddChild(detail);
    }
}
