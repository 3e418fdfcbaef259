/// <summary>
/// Enum describing type of a timeline step
/// </summary>
public enum TimelineStepType { goal, countedMovement, noMovement, doubleGoal, noStep }
