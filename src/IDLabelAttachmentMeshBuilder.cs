using UnityEngine;

public static class IDLabelAttachmentMeshBuilder
{
    /// <summary>
    /// posun číslic ve vodorovném směru
    /// </summary>
    private const float X_SPREAD = 1.7f;
    /// <summary>
    /// hodnota pro upravení velikosti
    /// </summary>
    private const float SCALE = 0.5f;

    private static Vector3 CORRECTION_SHIFT = new Vector3(1.85f, -2.5f);

    /// <summary>
    /// Applied right to left: the digit is rotated 90 degrees about X, then shifted by
    /// CORRECTION_SHIFT, then scaled by half.
    /// </summary>
    private static Matrix4x4 rotScaleTransform = (Matrix4x4.Scale(new Vector3(SCALE, SCALE, SCALE)) *
                                                 Matrix4x4.Translate(CORRECTION_SHIFT)) *
                                                 Matrix4x4.Rotate(Quaternion.AngleAxis(-90, Vector3.left));

    /// <summary>
    /// Zkopíruje mesh jednotlivých číslic předpřipravené v ToothAttachementsDefinitions do výsledného
    /// meshe. Počátek číslic z ToothAttachmentsDefinitions je umístěn v jejich středu, proto se posune
    /// výsledné číslo doleva nebo doprava
    /// </summary>
    public static Mesh generateNumberMesh(int timelineStep)
    {
        // Only two digits fit, so the number is taken absolute and modulo 100; 123 becomes 23 and
        // -7 becomes 07.
        timelineStep = Mathf.Abs(timelineStep) % 100;

        // desítky
        int tensDigitIndex = timelineStep / 10;

        // jednotky
        int unityDigitIndex = timelineStep % 10;

        Mesh resultMesh = new Mesh();
        
        CombineInstance rightPart = new CombineInstance();
        rightPart.mesh = ToothAttachementsDefinitions.instance.idLabelNumberMeshes[tensDigitIndex];
        // The tens digit goes to +X and the units to -X; the names are kept as the mesh reads once
        // rotated.
        rightPart.transform = rotScaleTransform *
                              Matrix4x4.Translate(new Vector3(X_SPREAD, 0, 0));

        CombineInstance leftPart = new CombineInstance();
        leftPart.mesh = ToothAttachementsDefinitions.instance.idLabelNumberMeshes[unityDigitIndex];
        leftPart.transform = rotScaleTransform *
                             Matrix4x4.Translate(new Vector3(-X_SPREAD, 0, 0));

        resultMesh.CombineMeshes(new[] {rightPart, leftPart});

        return resultMesh;
    }
}
