using System;
using UnityEngine;

/// <summary>
/// Enum describing preset size of a dental arch
/// </summary>
public enum ArchPresetSize { small, normal, wide };
