using SolveLin.Core.Models;
using SolveLin.Core.Storage;

namespace SolveLin.Core.Tools;

/// <summary>
/// Courbes puissance / couple générées à l'échelle du <b>profil moteur</b> du véhicule
/// (carburant), via <see cref="Profile"/>.
///
/// <para>Le tracé est calibré sur les <b>chiffres réels</b> saisis : ses maxima valent
/// la puissance et le couple de pointe (stock <i>et</i> Stage). Le profil ne détermine
/// que <b>la forme et la plage de régime</b> — il n'invente pas de chiffre. En l'absence de
/// chiffres réels retourne <c>null</c> : on n'affiche jamais une courbe devinée.</para>
/// </summary>
public class PowerCurve
{
    public IReadOnlyList<CurvePoint> Stock { get; }
    public IReadOnlyList<CurvePoint> Tuned { get; }
    public int StockHP { get; }
    public int StockNm { get; }
    public int TunedHP { get; }
    public int TunedNm { get; }
    public int MinRpm { get; }
    public int MaxRpm { get; }

    /// <summary>Gain en ch, sur les chiffres réels.</summary>
    public int GainHP => TunedHP - StockHP;
    /// <summary>Gain en Nm, sur les chiffres réels.</summary>
    public int GainNm => TunedNm - StockNm;

    /// <summary>
    /// Courbe d'un véhicule, déduite de son profil moteur et <b>ancrée sur ses chiffres
    /// réels</b> (stock + Stage renseignés à la création). Les chiffres sont la source de
    /// vérité : ils ne sont jamais modifiés. <c>null</c> s'ils manquent.
    /// </summary>
    public static PowerCurve? For(Library library, Job? job)
    {
        // The Stage figures live on the job, not the vehicle, so a job without them also gives no
        // curve.
        if (job is not { TunedHP: > 0, TunedNm: > 0 }) return null;
        var v = library.VehicleOf(job);
        // Both stock figures must be present and positive; otherwise no curve is built rather than
        // a guessed one.
        if (v is not { StockHP: > 0, StockNm: > 0 }) return null;

        return new PowerCurve(v.Fuel, v.StockHP!.Value, v.StockNm!.Value,
            job.TunedHP!.Value, job.TunedNm!.Value);
    }

    public PowerCurve(string fuel, int stockHP, int stockNm, int tunedHP, int tunedNm)
    {
        var profile = new Profile(fuel);
        StockHP = stockHP;
        StockNm = stockNm;
        TunedHP = tunedHP;
        TunedNm = tunedNm;
        MinRpm = profile.MinRpm;
        MaxRpm = profile.MaxRpm;
        Stock = Points(profile, profile.Stock, stockHP, stockNm);
        Tuned = Points(profile, profile.Tuned, tunedHP, tunedNm);
    }

    /// <summary>
    /// Points tous les 100 tr/min sur la plage du profil. Le couple est la forme ramenée à 1
    /// à son pic puis multipliée par le couple de pointe ; la puissance suit régime × couple,
    /// ramenée à la puissance de pointe.
    /// </summary>
    private static List<CurvePoint> Points(Profile profile, Shape shape, int peakHP, int peakNm)
    {
        // One point every 100 rpm, both ends included: the Diesel range 1400–4300 gives (2900 /
        // 100) + 1 = 30 points.
        var rpms = Enumerable.Range(0, (profile.MaxRpm - profile.MinRpm) / 100 + 1)
            .Select(i => profile.MinRpm + i * 100)
            .ToList();
        var torqueShape = rpms.Select(r => shape.Torque(r)).ToList();
        double torqueMax = torqueShape.Max();
        // Dividing by the sampled maximum puts the highest torque point at exactly 1, so the
        // curve's torque peak equals the entered peak torque.
        var normalizedTorque = torqueShape.Select(t => t / torqueMax).ToList();
        // Power is proportional to rpm × torque, so the power peak falls at a higher rpm than the
        // torque peak; the constant factor cancels in the next normalisation.
        var powerShape = rpms.Select((r, i) => r * normalizedTorque[i]).ToList();
        double powerMax = powerShape.Max();

        // Both maxima of the plotted curve match the entered figures exactly; the profile only
        // sets the shape and the rpm span.
        return rpms.Select((r, i) => new CurvePoint(r, peakHP * powerShape[i] / powerMax, peakNm * normalizedTorque[i]))
            .ToList();
    }

    /// <summary>
    /// Puissance maximale et couple maximal d'une courbe, avec leurs régimes.
    /// </summary>
    public static CurvePeaks Peaks(IReadOnlyList<CurvePoint> points)
    {
        // MaxBy returns null on an empty list, which the fallbacks below turn into zero peaks.
        var peak = points.MaxBy(p => p.PowerHP);
        var peakTorque = points.MaxBy(p => p.TorqueNm);
        return new CurvePeaks(
            peak?.PowerHP ?? 0, peak?.Rpm ?? 0,
            peakTorque?.TorqueNm ?? 0, peakTorque?.Rpm ?? 0);
    }

    /// <summary>
    /// Forme d'une courbe de couple : fraction du pic au ralenti, sigmoïdes montante et
    /// descendante, et adoucissement à l'approche du limiteur de régime.
    /// </summary>
    private sealed record Shape(
        double IdleRatio,
        double RiseRpm,
        double RiseWidth,
        double FallRpm,
        double FallWidth,
        double FallDepth,
        double LimiterRpm = double.PositiveInfinity)
    {
        /// <summary>Couple relatif (<see cref="Points"/> le ramène à 1 au pic).</summary>
        public double Torque(double rpm)
        {
            // With IdleRatio 1 (Électrique) the rise term is constant, so torque starts flat at
            // its peak from the lowest rpm.
            double riseRatio = IdleRatio + (1 - IdleRatio) * Sigmoid((rpm - RiseRpm) / RiseWidth);
            double fallCurve = 1 - FallDepth * Sigmoid((rpm - FallRpm) / FallWidth);
            // A fixed 30% cut spread over about 140 rpm near the limiter; at infinity the term is
            // always 1, so there is no limiter softening.
            double limiter = 1 - 0.3 * Sigmoid((rpm - LimiterRpm) / 140);
            return riseRatio * fallCurve * limiter;
        }

        private static double Sigmoid(double x) => 1.0 / (1.0 + Math.Exp(-x));
    }

    private sealed class Profile
    {
        public int MinRpm { get; }
        public int MaxRpm { get; }
        public Shape Stock { get; }
        public Shape Tuned { get; }

        public Profile(string fuel)
        {
            // Matched on the exact fuel text; any other value, including null or a different
            // spelling, takes the petrol shape.
            switch (fuel)
            {
                case "Diesel": // 1.4 – 4.3 krpm
                    MinRpm = 1400; MaxRpm = 4300;
                    Stock = new Shape(0.35, 1750, 160, 3500, 360, 0.45, 4050);
                    Tuned = new Shape(0.32, 1850, 170, 3650, 380, 0.42, 4100);
                    break;
                case "Électrique": // 0.5 – 12 krpm
                    MinRpm = 500; MaxRpm = 12000;
                    // RiseRpm 0 and RiseWidth 1 only avoid a division by zero; the rise term has
                    // no effect because IdleRatio is 1.
                    Stock = new Shape(1.00, 0,    1,   6000, 1500, 0.75, double.PositiveInfinity);
                    Tuned = new Shape(1.00, 0,    1,   6400, 1500, 0.72, double.PositiveInfinity);
                    break;
                default: // Essence (et repli) : 1.5 – 6.8 krpm
                    MinRpm = 1500; MaxRpm = 6800;
                    Stock = new Shape(0.40, 1900, 220, 5500, 520, 0.45, 6400);
                    Tuned = new Shape(0.38, 2100, 230, 5750, 540, 0.42, 6450);
                    break;
            }
        }
    }
}
