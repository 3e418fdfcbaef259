using System;

/// <summary>
/// Enum describing all available user proffesions
/// </summary>
public enum Proffesions { STUDENT, DOCTOR, MEDIK}
