namespace SolveLin.Core.Billing;

/// <summary>CA et TVA d’un client sur la période, en centimes (<see cref="PriceConverter"/>).</summary>
public record CustomerTotal(string VatNumber, string Name, int NetCents, int VatCents);
