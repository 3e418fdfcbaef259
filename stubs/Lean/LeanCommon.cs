// Stand-in for Lean Common's namespace Lean.Common (imported by the code, nothing of it used).
namespace Lean.Common
{
}
