namespace SolveLin.Core.Tools;

/// <summary>Valeurs de pointe d'une courbe : puissance maximale, couple maximal.</summary>
public record CurvePeaks(double PowerHP, int PowerRpm, double TorqueNm, int TorqueRpm);
