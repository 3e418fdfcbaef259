// Stand-in for GLTFUtility's namespaces Siccity.GLTFUtility and GLTF.Schema (imported by the code, nothing of them used).
namespace Siccity.GLTFUtility
{
}

namespace GLTF.Schema
{
}
