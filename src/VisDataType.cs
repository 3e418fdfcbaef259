/// <summary>
/// Enum describing data types stored in a VIS file
/// </summary>
enum VisDataType
{
    /// <summary>
    /// Numbering starts at 1 and each later member adds one, so VECTOR3F is 2 and DMESH_COMPRESSED
    /// is 36; inserting or reordering members shifts every later value.
    /// </summary>
    VECTOR3 = 1,
    VECTOR3F,
    VECTOR3D,
    DMESH,
    QUATERNION,
    QUATERNIONF,
    QUATERNIOND,
    INT,
    FLOAT,
    DOUBLE,
    CHAR,
    BYTE,
    BOOLEAN,
    ARRAY_FLOAT,
    ARRAY_INT,
    SMESH,
    LIST_VRTX_BY_ID,
    LIST_TOOTH_TIMELINE_MOVEMENT,
    ARRAY_DICTIONARY_TOOTH_DEFORMATION_BOND,
    STRING,
    MATRIX_4X4,
    LIST_VECTOR2,
    LIST_VECTOR2F,
    LIST_VECTOR2D,
    LIST_VECTOR3,
    LIST_VECTOR3F,
    LIST_VECTOR3D,
    LIST_VECTOR4,
    LIST_VECTOR4F,
    LIST_VECTOR4D,
    LIST_BOOL,
    CONFIG,
    DATE_TIME,
    LIST_QUATERNION,
    /// <summary>
    /// Adding new members after DMESH_COMPRESSED leaves all existing values unchanged.
    /// </summary>
    SMESH_COMPRESSED,
    DMESH_COMPRESSED
}
