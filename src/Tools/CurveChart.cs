/*
 * Builds a dual-axis SVG performance chart from a PowerCurve's stock and tuned samples. The
 * constructor derives round power and torque scales, each spanning Divisions steps, plus an rpm
 * range and tick step. Svg then maps rpm to x and power to y, and rescales torque onto the power
 * scale so both quantities share one plot area. SmoothPath turns the mapped points into a cubic
 * Bézier path string. All numbers are written with the invariant culture so decimals use a dot.
 */
using System.Globalization;
using System.Text;

namespace SolveLin.Core.Tools;

public record CurvePoint(int Rpm, double PowerHP, double TorqueNm);

/// <summary>
/// Courbe de performance en double axe (puissance / couple), rendu en SVG pur :
/// grille correspondant exactement aux graduations, tracé lissé et légende.
/// </summary>
public class CurveChartModel
{
    /// <summary>
    /// Both vertical scales use this many steps, so each of the Divisions + 1 grid lines carries a
    /// power label and a torque label at the same height.
    /// </summary>
    public const int Divisions = 8;

    public PowerCurve Curve { get; }
    public double PowerLow { get; }
    public double PowerStep { get; }
    public double TorqueLow { get; }
    public double TorqueStep { get; }
    public int RpmStep { get; }
    public int RpmMin { get; }
    public int RpmMax { get; }

    public double PowerHigh => PowerLow + PowerStep * Divisions;

    public CurveChartModel(PowerCurve curve)
    {
        Curve = curve;
        // Stock and tuned samples are merged so each axis floor covers the lowest sample of either
        // curve; the ceilings come from TunedHP and TunedNm rather than from the samples. An empty
        // merged list makes Min throw.
        var all = curve.Stock.Concat(curve.Tuned).ToList();

        var pAxis = Axis(all.Min(p => p.PowerHP), curve.TunedHP);
        PowerLow = pAxis.Low;
        PowerStep = pAxis.Step;

        var tAxis = Axis(all.Min(p => p.TorqueNm), curve.TunedNm);
        TorqueLow = tAxis.Low;
        TorqueStep = tAxis.Step;

        // Example: MaxRpm 5900 gives step 200 and RpmMax = ceil(29.5) * 200 = 6000. MaxRpm 6100
        // gives step 500 and RpmMax = 13 * 500 = 6500. RpmMin is not rounded.
        RpmStep = curve.MaxRpm > 6000 ? 500 : 200;
        RpmMin = curve.MinRpm;
        RpmMax = (int)Math.Ceiling((double)curve.MaxRpm / RpmStep) * RpmStep;
    }

    /// <summary>Couple exprimé dans la même unité que la puissance (axe de droite).</summary>
    public double TorqueOnPowerAxis(double nm) => PowerLow + (nm - TorqueLow) / TorqueStep * PowerStep;

    public int TorqueLabel(int division) => (int)Math.Round(TorqueLow + division * TorqueStep);
    public int PowerLabel(int division) => (int)Math.Round(PowerLow + division * PowerStep);

    public IEnumerable<int> RpmTicks()
    {
        // Ticks start at RpmMin, not at a multiple of RpmStep. With MinRpm 1100 and step 500, the
        // ticks are 1100, 1600 … 6100, and there is no tick at RpmMax 6500.
        for (int rpm = RpmMin; rpm <= RpmMax; rpm += RpmStep)
            yield return rpm;
    }

    /// <summary>Graduation ronde (5/10/20/50/100...) couvrant la plage avec une marge de 6%.</summary>
    private static (double Low, double Step) Axis(double low, double high)
    {
        // Steps are tried smallest first. The floor is 90% of the minimum, rounded down to the
        // step and clamped at 0. Example with low 120 and high 300: step 25 gives 100 + 200 = 300,
        // short of 318; step 50 gives 100 + 400 = 500, so it returns (100, 50). The last line
        // applies only when even step 500 falls short.
        double[] candidates = { 5, 10, 20, 25, 50, 100, 200, 250, 500 };
        foreach (var step in candidates)
        {
            double l = Math.Max(0, Math.Floor(low * 0.9 / step) * step);
            if (l + step * Divisions >= high * 1.06)
                return (l, step);
        }
        return (0, Math.Ceiling(high * 1.1 / Divisions));
    }

    /// <summary>Trace lissé (Catmull-Rom en Bézier cubique) passant par les points donnés.</summary>
    public static string SmoothPath(IReadOnlyList<(double X, double Y)> pts)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Returning before indexing pts[0] keeps an empty input from throwing. A single point
        // yields only the move command.
        if (pts.Count == 0) return "";
        sb.Append(inv, $"M{pts[0].X:0.##},{pts[0].Y:0.##}");
        for (int i = 0; i < pts.Count - 1; i++)
        {
            // The neighbour indices are clamped, so the first and last segments reuse an endpoint
            // as their missing neighbour.
            var p0 = pts[Math.Max(0, i - 1)];
            var p1 = pts[i];
            var p2 = pts[i + 1];
            var p3 = pts[Math.Min(pts.Count - 1, i + 2)];

            // Uniform Catmull-Rom to Bézier conversion. Example: p0 (0,0), p1 (10,0), p2 (20,10)
            // and p3 (30,10) give c1 (13.33, 1.67) and c2 (16.67, 8.33).
            var c1 = (X: p1.X + (p2.X - p0.X) / 6, Y: p1.Y + (p2.Y - p0.Y) / 6);
            var c2 = (X: p2.X - (p3.X - p1.X) / 6, Y: p2.Y - (p3.Y - p1.Y) / 6);

            sb.Append(inv, $" C{c1.X:0.##},{c1.Y:0.##} {c2.X:0.##},{c2.Y:0.##} {p2.X:0.##},{p2.Y:0.##}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// SVG de la courbe : grille, axes en double Y (puissance / couple), légende.
    /// <paramref name="watermarkPng"/> : logo blanc en filigrane dans la zone de tracé.
    /// </summary>
    public string Svg(double width, double height, string ink, string accent, string grid, byte[]? watermarkPng)
    {
        var inv = CultureInfo.InvariantCulture;
        // A 44-unit side margin holds the axis labels and titles; the bottom keeps 34 units for
        // the rpm labels and the x-axis title.
        double px = 44, py = 8;
        double pw = width - px - px, ph = height - py - 34;

        // X maps RpmMin to RpmMax onto the plot width. Y is inverted because SVG y grows downward,
        // so PowerLow sits at the bottom edge and PowerHigh at the top.
        double X(double rpm) => px + (rpm - RpmMin) / (RpmMax - RpmMin) * pw;
        double Y(double v) => py + (1 - (v - PowerLow) / (PowerHigh - PowerLow)) * ph;

        var sb = new StringBuilder();
        sb.Append(inv, $"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">");
        sb.Append("<style>text{font-family:'Segoe UI',Arial,Helvetica,sans-serif;}</style>");

        // Filigrane (logo blanc atténué, derrière le tracé)
        if (watermarkPng != null)
        {
            // The logo is embedded as a base64 data URI, inset 40 units on each side. The white
            // rectangle at 0.93 opacity, drawn next and before the grid, fades it behind
            // everything else.
            var wb64 = Convert.ToBase64String(watermarkPng);
            sb.Append(inv, $"<image x=\"{px + 40:0.##}\" y=\"{py + 40:0.##}\" width=\"{pw - 80:0.##}\" height=\"{ph - 80:0.##}\" preserveAspectRatio=\"xMidYMid meet\" xlink:href=\"data:image/png;base64,{wb64}\"/>");
            sb.Append(inv, $"<rect x=\"{px:0.##}\" y=\"{py:0.##}\" width=\"{pw:0.##}\" height=\"{ph:0.##}\" fill=\"white\" fill-opacity=\"0.93\"/>");
        }

        // Grille + étiquettes horizontales (8 divisions = graduations d'échelle)
        for (int i = 0; i <= Divisions; i++)
        {
            // Power division i and torque division i land on the same line, because
            // TorqueOnPowerAxis maps TorqueLow + i × TorqueStep to PowerLow + i × PowerStep.
            var y = Y(PowerLow + i * PowerStep);
            sb.Append(inv, $"<line x1=\"{px}\" y1=\"{y:0.##}\" x2=\"{px + pw:0.##}\" y2=\"{y:0.##}\" stroke=\"{grid}\" stroke-width=\"0.5\"/>");
            sb.Append(inv, $"<text x=\"{px - 5}\" y=\"{y + 2.5:0.##}\" font-size=\"7\" font-weight=\"500\" fill=\"{ink}\" text-anchor=\"end\">{PowerLabel(i)}</text>");
            sb.Append(inv, $"<text x=\"{px + pw + 5:0.##}\" y=\"{y + 2.5:0.##}\" font-size=\"7\" font-weight=\"500\" fill=\"{ink}\">{TorqueLabel(i)}</text>");
        }

        // Grille + étiquettes verticales (RPM)
        foreach (var rpm in RpmTicks())
        {
            var x = X(rpm);
            sb.Append(inv, $"<line x1=\"{x:0.##}\" y1=\"{py}\" x2=\"{x:0.##}\" y2=\"{py + ph:0.##}\" stroke=\"{grid}\" stroke-width=\"0.5\"/>");
            sb.Append(inv, $"<text x=\"{x:0.##}\" y=\"{py + ph + 11:0.##}\" font-size=\"7\" font-weight=\"500\" fill=\"{ink}\" text-anchor=\"middle\">{rpm}</text>");
        }

        // Cadre
        sb.Append(inv, $"<rect x=\"{px}\" y=\"{py}\" width=\"{pw:0.##}\" height=\"{ph:0.##}\" fill=\"none\" stroke=\"{ink}\" stroke-opacity=\"0.35\" stroke-width=\"0.6\"/>");

        // Courbes : puissance (trait épais) puis couple (trait fin)
        void Render(IReadOnlyList<CurvePoint> points, bool torque, string color)
        {
            // Torque values first pass through TorqueOnPowerAxis because Y only knows the power
            // scale. Example: with TorqueLow 200, TorqueStep 50, PowerLow 100 and PowerStep 25, a
            // torque of 300 Nm plots at power value 150.
            var pts = points.Select(p => (X: X(p.Rpm), Y: Y(torque ? TorqueOnPowerAxis(p.TorqueNm) : p.PowerHP))).ToList();
            sb.Append(inv, $"<path d=\"{SmoothPath(pts)}\" fill=\"none\" stroke=\"{color}\" stroke-width=\"{(torque ? 1.6 : 2.2)}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>");
        }
        // SVG paints in document order, so the tuned curves are drawn over the stock curves, and
        // the torque pair is drawn over the power pair.
        Render(Curve.Stock, false, ink);
        Render(Curve.Tuned, false, accent);
        Render(Curve.Stock, true, ink);
        Render(Curve.Tuned, true, accent);

        // Légende (haut gauche, dans la zone de tracé, fond blanc)
        sb.Append(inv, $"<rect x=\"{px + 8}\" y=\"{py + 8}\" width=\"62\" height=\"28\" rx=\"3\" fill=\"white\" fill-opacity=\"0.85\" stroke=\"{ink}\" stroke-opacity=\"0.3\" stroke-width=\"0.5\"/>");
        // The legend is emitted after the curves, so its translucent box covers them in the
        // top-left corner.
        sb.Append(inv, $"<line x1=\"{px + 14}\" y1=\"{py + 17}\" x2=\"{px + 28}\" y2=\"{py + 17}\" stroke=\"{ink}\" stroke-width=\"2.5\" stroke-linecap=\"round\"/>");
        sb.Append(inv, $"<text x=\"{px + 33}\" y=\"{py + 19.5}\" font-size=\"7\" font-weight=\"800\" fill=\"{ink}\">ORIGINE</text>");
        sb.Append(inv, $"<line x1=\"{px + 14}\" y1=\"{py + 28}\" x2=\"{px + 28}\" y2=\"{py + 28}\" stroke=\"{accent}\" stroke-width=\"2.5\" stroke-linecap=\"round\"/>");
        sb.Append(inv, $"<text x=\"{px + 33}\" y=\"{py + 30.5}\" font-size=\"7\" font-weight=\"800\" fill=\"{accent}\">REPROG</text>");

        // Titres d'axe
        sb.Append(inv, $"<text x=\"{px + pw / 2:0.##}\" y=\"{height - 4:0.##}\" font-size=\"8\" font-weight=\"600\" fill=\"{ink}\" text-anchor=\"middle\">Vitesse moteur (tr/mn)</text>");
        // Translating to the anchor and then rotating makes the left title read bottom to top and
        // the right title read top to bottom.
        sb.Append(inv, $"<text transform=\"translate(10 {py + ph / 2:0.##}) rotate(-90)\" font-size=\"8\" font-weight=\"600\" fill=\"{ink}\" text-anchor=\"middle\">Puissance moteur (ch)</text>");
        sb.Append(inv, $"<text transform=\"translate({width - 6:0.##} {py + ph / 2:0.##}) rotate(90)\" font-size=\"8\" font-weight=\"600\" fill=\"{ink}\" text-anchor=\"middle\">Couple moteur (Nm)</text>");

        sb.Append("</svg>");
        return sb.ToString();
    }
}
