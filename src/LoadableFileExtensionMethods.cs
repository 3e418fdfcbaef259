using System.Collections.Generic;

/// <summary>
/// File endings of the loadable formats. Endings are lower case with the dot (".stl"), and callers
/// compare them case-sensitively.
/// </summary>
public static class LoadableFileExtensionMethods
{
    /// <summary>
    /// The 3-D scan formats a jaw model can be read from (not the case file).
    /// </summary>
    public static List<LoadableFileExtension> getModelExtensions()
    {
        return new List<LoadableFileExtension> { LoadableFileExtension.STL, LoadableFileExtension.OBJ, LoadableFileExtension.PLY };
    }

    public static string getExtension(LoadableFileExtension extension)
    {
        return "." + extension.ToString().ToLowerInvariant();
    }
}
