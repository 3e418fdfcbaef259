// Stand-in for the Modern UI Pack namespace Michsky.MUIP (imported by the code, nothing of it used).
namespace Michsky.MUIP
{
}
