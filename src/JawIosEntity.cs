/// <summary>
/// Holds two URL strings, one for each jaw model.
/// </summary>
public class JawIosEntity
{
    public string lowerJawUrl;
    public string upperJawUrl;
}
