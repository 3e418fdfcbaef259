// Stand-in for the BezierSolution namespace (imported by the code, nothing of it used).
namespace BezierSolution
{
}
