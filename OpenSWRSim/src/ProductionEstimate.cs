namespace OpenSWR.Sim;

/// <summary>
/// The strategic overlay's models.
/// </summary>
public readonly record struct ProductionEstimate(int Maintenance, int Refined, int BuildDays, int DeliveryDays, bool Valid);
