/// <summary>
/// Enum describing era of a timeline step
/// </summary>
public enum TimelineStepEra { Normal, Frozen, RefinementOriginal, RefinementNewModel }
