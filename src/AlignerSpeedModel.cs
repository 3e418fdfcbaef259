using System;

/// <summary>
/// Largest movement of a tooth per aligner step, per tool: millimetres for the three shifts, degrees for the three rotations.
/// Serializable because SerializeDatabase keeps the doctor's default with BinaryFormatter.
/// </summary>
[Serializable]
public class AlignerSpeedModel
{
    public float updownSpeed;
    public float inOutSpeed;
    public float rightLeftSpeed;
    public float rotationSpeed;
    public float inclinationSpeed;
    public float torqueSpeed;

    // Argument order as stored in the .vis config record.
    public AlignerSpeedModel(float updownSpeed, float inOutSpeed, float rightLeftSpeed, float rotationSpeed, float inclinationSpeed, float torqueSpeed)
    {
        this.updownSpeed = updownSpeed;
        this.inOutSpeed = inOutSpeed;
        this.rightLeftSpeed = rightLeftSpeed;
        this.rotationSpeed = rotationSpeed;
        this.inclinationSpeed = inclinationSpeed;
        this.torqueSpeed = torqueSpeed;
    }

    public override string ToString()
    {
        return "updown " + updownSpeed + ", inOut " + inOutSpeed + ", rightLeft " + rightLeftSpeed
            + ", rotation " + rotationSpeed + ", inclination " + inclinationSpeed + ", torque " + torqueSpeed;
    }
}
