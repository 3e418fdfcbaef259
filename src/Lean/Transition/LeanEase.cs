/*
 * Easing kinds with explicit, spaced values, from Linear at 0 to Bounce at 500.
 */
namespace Lean.Transition
{
    public enum LeanEase
    {
        Linear = 0,
        Smooth = 100,
        Accelerate = 200,
        Decelerate = 250,
        Elastic = 300,
        Back = 400,
        Bounce = 500
    }
}
