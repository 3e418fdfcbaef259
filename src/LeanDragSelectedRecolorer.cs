using UnityEngine;
using Lean.Touch;

/// <summary>
/// ===========================================================================
/// @file           LeanDragSelectedRecolorer.cs
/// @brief          Visual feedback component for Lean Touch selection system
/// @details        Provides automatic material swapping for visual selection feedback.
///                 Attach to any GameObject with Lean.Touch.LeanSelectable to enable
///                 automatic material changes when selected.
///
/// [ARCHITECTURE]
/// Pattern: Observer/Visual Feedback - Lean.Touch.LeanSelectable handles logic,
///          this class handles pure visuals.
///
/// [SETUP]
/// 1. Add this script to a GameObject with LeanSelectable
/// 2. Assign selectedTexture in Inspector
/// 3. Done! Component polls the selection state every frame
///
/// [BEHAVIOR]
/// - Original material is cached when component starts
/// - When selected: Switches to selectedTexture material
/// - When deselected: Restores original material
/// - No manual update calls needed
///
/// [DEPENDENCIES]
/// - Lean.Touch package (LeanSelectable)
/// - Renderer component on same GameObject
/// ===========================================================================
/// </summary>
public class LeanDragSelectedRecolorer : MonoBehaviour
{
    /// @brief  Material to apply when object is selected
    public Material selectedTexture;

    /// @brief  Reference to Lean.Touch.LeanSelectable component
    private Lean.Touch.LeanSelectable selectable;

    /// @brief  Cached original material, restored when deselected
    private Material originalTexture;

    /// @brief  Renderer component used for material swapping
    private Renderer renderer;

    /// ---------------------------------------------------------------------------
    /// @brief  Unity Start lifecycle - initializes component references
    /// @note   Caches Renderer and original Material for restoration
    /// ---------------------------------------------------------------------------
    void Start()
    {
        // Requires LeanSelectable and Renderer on the same object; if either is missing, Update
        // throws every frame.
        selectable = GetComponent<Lean.Touch.LeanSelectable>();
        renderer = GetComponent<Renderer>();
        // Renderer.material returns a per-object instance, so the cached original is this object's
        // own copy.
        originalTexture = renderer.material;
    }

    /// ---------------------------------------------------------------------------
    /// @brief  Unity Update lifecycle - polls selection state each frame
    /// @details Switches material based on selectable.IsSelected state.
    /// ---------------------------------------------------------------------------
    void Update()
    {
        // Reassigns the material every frame whatever the state, so other scripts changing the
        // material are overwritten.
        if (selectable.IsSelected)
        {
            renderer.material = selectedTexture;
        }
        else
        {
            renderer.material = originalTexture;
        }
    }
}
