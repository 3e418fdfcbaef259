/*
 * Drives the aligner-planning screen end to end with simulated taps, drags, key presses and button
 * clicks, then checks tooth transforms, recorded movements, timeline keysteps and undo/redo. Every
 * test first calls EnterAlignment, directly or through MoveAToothInPlanning. That call boots the
 * app against this test's backend, opens and segments a scan, caches the edit grant and hands off
 * to BeginPlanning. The fields sm, align, timeline and jc are set only there, so helpers such as
 * Tooth, TapTooth, Gizmo-driven drags and LastMovement must run after it. Dispose releases any
 * held input and shuts the backend down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// Aligner planning (jobs G1-G17, H1-H3) on a segmented lower jaw in the start's Workspace scene, behind the licence gate:
// each test begins with the edit grant a granted licence leaves cached (Fixtures.GrantEdit).
public class AlignmentJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each fact, so every test gets its own backend.
    /// Its Url is what Boot connects to, and Dispose tears it down.
    /// </summary>
    readonly TestBackend backend = new TestBackend();
    /// <summary>
    /// Stays null until EnterAlignment assigns it, as do align, timeline and jc. Any helper that
    /// reads them needs that call first.
    /// </summary>
    StateManager sm;
    AlignStageController align;
    TimelineController timeline;
    /// <summary>
    /// The segmented lower jaw, whose four teeth the tests address by index 0 to 3. The reopen test
    /// reassigns it to the reloaded jaw's composite.
    /// </summary>
    JawComposite jc;

    /// <summary>
    /// Runs after every test, whether it passed or failed. Input is released before the backend
    /// closes, so a test stopped by an assertion mid-drag or with a key held does not leave that
    /// key or button pressed.
    /// </summary>
    public void Dispose()
    {
        Input.SetMouseButton(0, false);
        // Every key any test presses: Control for undo and redo, Alt for range selection and
        // turning, and the arrows for nudges.
        foreach (var k in new[] { KeyCode.LeftControl, KeyCode.LeftAlt, KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.UpArrow, KeyCode.DownArrow })
            Input.SetKey(k, false);
        backend.Dispose();
    }

    // A segmented lower jaw (withUpper: beside an upper scan) in the Workspace with the edit grant, entered into aligner
    // planning by its button (G1), seen from the top view button.
    void EnterAlignment(Action beforeOpening = null, bool withUpper = false)
    {
        // RunUntil waits up to 600 frames for a TransitionHelper to exist before any hook or scan
        // load. Its result is not asserted here.
        Fixtures.Boot(backend.Url);
        Fixtures.RunUntil(() => UnityEngine.Object.FindAnyObjectByType<TransitionHelper>() != null, 600);
        // The hook runs after boot but before any scan is opened. The wings test uses it so its
        // model files are in place before the workspace opens.
        beforeOpening?.Invoke();
        string scans = Fixtures.TempFolder("scan");
        // With withUpper, both scans open together and only the lower handler is kept. Either way,
        // a single lower-jaw handler reaches SegmentJaw.
        ModelHandler mh = withUpper ? Fixtures.OpenJawScans(Fixtures.UpperJawScanStl(scans), Fixtures.JawScanStl(scans)).lower
            : Fixtures.OpenJawScan(Fixtures.JawScanStl(scans));
        jc = Fixtures.SegmentJaw(mh);
        // The grant is cached after segmentation and before planning begins, so every planning
        // action the tests drive runs behind it.
        Fixtures.GrantEdit();
        sm = UnityEngine.Object.FindAnyObjectByType<StateManager>();
        align = sm.alignStageController;
        timeline = align.timelineController;
        BeginPlanning(sm);
    }

    // Planning begins from aligner idle, where the segmentation's last step leaves a case whose bases are in place (the
    // fixture's segmentation skips those stages, so the app is put there as that step puts it): its button, then the top view.
    internal static void BeginPlanning(StateManager sm)
    {
        // Whatever stage is active is ended first. Aligner idle is then begun and marked active,
        // because the click below is on idle's own _beginAlign button.
        sm.getStage(sm.activeStage).endStage();
        sm.idleAlignerStageController.beginStage();
        sm.setActiveStage(StateManager.ActiveStage.ALIGNER_IDLE);
        Fixtures.Do("click StateManager/IdleAlignerStageController/uiStageGameObject/_beginAlign");
        // Two frames pass before the top view button is clicked, so the align stage has come up.
        Frames(2);
        Fixtures.Do("click Canvas/viewButtons/top");
    }

    // The align stage's panels, and the timeline's cells.
    internal const string Stage = "StateManager/AlignStageController/uiStageGameObject/", Tools = Stage + "toothToolController/",
        Functions = Stage + "visibilityController/", Cell = "TimelineController/timelineCellsHolder/TimeLineCell", Menu = "TimelineController/contextMenuOverlay/contextPanel/";

    internal static void Frames(int n) => Example.Player.Frames(n);

    // A press on the handle's grab area, a drag by the world offset, a release.
    static void Drag(GameObject handle, Vector3 worldOffset)
    {
        // A handle carries either a BoxCollider or a SphereCollider. Its centre, transformed into
        // world space, is where the press lands. A handle with neither collider throws on the
        // SphereCollider lookup.
        var box = handle.GetComponent<BoxCollider>();
        Vector3 grab = handle.transform.TransformPoint(box != null ? box.center : handle.GetComponent<SphereCollider>().center);
        // The release is worldOffset away from the grab point. For example, (3, 0, 0) asks for a 3
        // mm move along x, which the tests then check only within a range.
        Fixtures.Drag(grab, grab + worldOffset);
    }

    /// <summary>
    /// Both go through the simulated keyboard as Control plus a letter, so they reach the app's own
    /// undo stack the way a user's keys do.
    /// </summary>
    static void Undo() => Fixtures.Do("key LeftControl+Z");
    static void Redo() => Fixtures.Do("key LeftControl+Y");

    /// <summary>
    /// The bound game object's transform. Tests compare its local position and rotation with the
    /// values stored in the tooth's movements.
    /// </summary>
    Transform Tooth(int i) => jc.teethModels[i].boundModelGO.transform;
    /// <summary>
    /// Taps a point 2 units above the tooth's origin. From the top view, that point lies over the
    /// tooth.
    /// </summary>
    void TapTooth(int i) => Fixtures.Tap(Tooth(i).position + Vector3.up * 2f);
    /// <summary>
    /// Looked up on every read, so it is null whenever no gizmo exists, which the selection and
    /// refinement tests rely on.
    /// </summary>
    static ToothGizmoController Gizmo => UnityEngine.Object.FindAnyObjectByType<ToothGizmoController>();
    /// <summary>
    /// The tooth's latest recorded movement. Its toPos and toRot are compared with the live
    /// transform, and its fromPos with the start pose.
    /// </summary>
    ToothTimelineMovement LastMovement(int i) => jc.teethModels[i].movements.Last();

    // Planning entered and the second tooth dragged 3 mm by its gizmo; returns the lower jaw's last keystep.
    int MoveAToothInPlanning()
    {
        EnterAlignment();
        TapTooth(1);
        Drag(Gizmo.YPlane, new Vector3(3, 0, 0));
        // Returns the last keystep after the 3 mm move, a value above 1. Callers halve it with
        // integer division to reach a step between start and end, e.g. 6 / 2 = 3.
        return timeline.getLowerKeysteps().Last();
    }

    /// <summary>
    /// A distance test rather than an exact Vector3 comparison, so float noise up to the tolerance
    /// (1e-3 by default) passes. On failure, the message prints both vectors.
    /// </summary>
    static void AssertNear(Vector3 expected, Vector3 actual, float tolerance = 1e-3f) =>
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");

    [Fact]
    public void EnteringAlignerPlanningShowsTheTeethOnOneKeystepTimeline()
    {
        EnterAlignment();

        // Entering planning leaves the app in ALIGN_MOVE with the timeline shown and all four
        // segmented teeth visible.
        Assert.Equal(StateManager.ActiveStage.ALIGN_MOVE, sm.activeStage);
        Assert.True(timeline.gameObject.activeSelf);
        Assert.Equal(4, jc.teethModels.Count);
        Assert.All(jc.teethModels, t => Assert.True(t.boundModelGO.activeInHierarchy));
        // Each tooth starts with one movement that stays where the scan put it.
        Assert.All(jc.teethModels, t => { Assert.Single(t.movements); AssertNear(t.movements[0].fromPos, t.movements[0].toPos); });
        // The timeline starts with its end step selected.
        Assert.True(timeline.isEndSelected());
    }

    [Fact]
    public void TappingTeethSelectsOneAddsMoreRangeSelectsWithOptionAndEmptySpaceDeselects()
    {
        EnterAlignment();

        TapTooth(0);
        // Selections are (jaw, tooth) pairs, with the lower jaw as jaw 0. A plain tap on a second
        // tooth adds to the selection rather than replacing it.
        Assert.Equal(new[] { (0, 0) }, align.selectedTeeth);
        Assert.NotNull(Gizmo);
        TapTooth(1);
        Assert.Equal(new[] { (0, 0), (0, 1) }, align.selectedTeeth);
        // A tap at z = -30, well off the jaw, hits no tooth. It clears the selection and removes
        // the gizmo.
        Fixtures.Tap(new Vector3(0, 0, -30));
        Assert.Empty(align.selectedTeeth);
        Assert.Null(Gizmo);

        TapTooth(0);
        // With Alt held, tapping tooth 3 after tooth 0 selects the whole range 0 to 3, listed in
        // order.
        Fixtures.Do("press LeftAlt");
        TapTooth(3);
        Fixtures.Do("release LeftAlt");
        Assert.Equal(new[] { (0, 0), (0, 1), (0, 2), (0, 3) }, align.selectedTeeth);
    }

    [Fact]
    public void GizmoDragMovesTheToothAndRecordsItInItsKeystepWithUndoAndRedo()
    {
        EnterAlignment();
        TapTooth(1);
        Vector3 start = Tooth(1).localPosition;

        Drag(Gizmo.YPlane, new Vector3(1.5f, 0, 0));

        Vector3 moved = Tooth(1).localPosition;
        // The 1.5 offset is checked only on x and only within 1.2 to 1.8, since the gizmo need not
        // follow the pointer exactly.
        Assert.InRange(moved.x - start.x, 1.2f, 1.8f);
        AssertNear(moved, LastMovement(1).toPos);
        AssertNear(start, LastMovement(1).fromPos);
        // Moving a tooth from the single starting keystep pushes the jaw's last keystep past 1.
        Assert.True(timeline.getLowerKeysteps().Last() > 1);
        // Undo restores both the movement record and the tooth's transform. Redo puts the recorded
        // end pose back.
        Undo();
        AssertNear(start, LastMovement(1).toPos);
        AssertNear(start, Tooth(1).localPosition);
        Redo();
        AssertNear(moved, LastMovement(1).toPos);
    }

    [Fact]
    public void GizmoRingTurnsTheToothAroundItsAxisAndRecordsTheRotation()
    {
        EnterAlignment();
        TapTooth(2);
        Quaternion start = Tooth(2).localRotation;

        // The ring is grabbed at its collider centre in world space. The drag runs 4 units along
        // the tangent there (up crossed with the tooth-to-ring vector), which turns the tooth
        // around the vertical axis.
        Vector3 ring = Gizmo.YRotate.transform.TransformPoint(Gizmo.YRotate.GetComponent<BoxCollider>().center);
        Drag(Gizmo.YRotate, Vector3.Cross(Vector3.up, ring - Tooth(2).position).normalized * 4);

        float turned = Quaternion.Angle(start, Tooth(2).localRotation);
        // The turn only has to fall between 5 and 60 degrees. The recorded toRot must match the
        // live rotation to within 2 decimal places of a degree.
        Assert.InRange(turned, 5f, 60f);
        Assert.Equal(0f, Quaternion.Angle(Tooth(2).localRotation, LastMovement(2).toRot), 2);
    }

    [Fact]
    public void OptionArrowKeysRotateTheSelectedToothAsOneUndoStep()
    {
        EnterAlignment();
        TapTooth(1);
        Quaternion start = Tooth(1).localRotation;

        // The arrow is held with Alt for 9 frames, released, and then Alt is released. The single
        // Undo below must revert the whole turn, so all the held frames form one undo step.
        Fixtures.Do("press LeftAlt+RightArrow");
        Frames(9);
        Fixtures.Do("release RightArrow");
        Fixtures.Do("release LeftAlt");

        Assert.True(Quaternion.Angle(start, Tooth(1).localRotation) > 0.5f);
        Assert.Equal(0f, Quaternion.Angle(Tooth(1).localRotation, LastMovement(1).toRot), 2);
        Undo();
        Assert.Equal(0f, Quaternion.Angle(start, LastMovement(1).toRot), 2);
    }

    [Fact]
    public void ArrowKeysMoveTheSelectedToothAsOneUndoStep()
    {
        EnterAlignment();
        TapTooth(1);
        Vector3 start = Tooth(1).localPosition;
        // The view tilted from the top by a drag on empty space, where the gizmo shows all its arrows.
        Fixtures.Do("drag 1700 300, 1700 390");
        // RunUntil waits up to 120 frames for the tilted view to show all gizmo arrows before any
        // arrow key is pressed.
        Assert.True(Fixtures.RunUntil(() => Gizmo.getGizmoVisibility() == GizmoVisibility.ALL, 120));

        Fixtures.Do("press LeftArrow");
        Frames(9);
        Fixtures.Do("release LeftArrow");

        // Only a move above 0.05 is required. The recorded end must match the live position, and
        // one Undo must put the tooth back at its start.
        Assert.True(Vector3.Distance(start, Tooth(1).localPosition) > 0.05f);
        AssertNear(Tooth(1).localPosition, LastMovement(1).toPos);
        Undo();
        AssertNear(start, Tooth(1).localPosition);
    }

    [Fact]
    public void OptionArrowKeysTurnTwoSelectedTeethTogether()
    {
        EnterAlignment();
        TapTooth(0);
        TapTooth(1);
        Quaternion start0 = Tooth(0).localRotation, start1 = Tooth(1).localRotation;

        Fixtures.Do("press LeftAlt+RightArrow");
        Frames(9);
        Fixtures.Do("release RightArrow");
        Fixtures.Do("release LeftAlt");

        Assert.True(Quaternion.Angle(start0, Tooth(0).localRotation) > 0.5f);
        // With both teeth selected, both must turn by the same angle to 2 decimal places, and
        // tooth 1's record must match its live rotation.
        Assert.Equal(Quaternion.Angle(start0, Tooth(0).localRotation), Quaternion.Angle(start1, Tooth(1).localRotation), 2);
        Assert.Equal(0f, Quaternion.Angle(Tooth(1).localRotation, LastMovement(1).toRot), 2);
    }

    [Fact]
    public void PastedPositionsPutTheToothBackWhereItWasCopied()
    {
        EnterAlignment();
        TapTooth(1);
        Vector3 copied = Tooth(1).localPosition;
        // The copy is taken before the drag, so the paste target is the pre-drag pose.
        Fixtures.Do("click " + Tools + "copyPastePanel/onCopyPositionPressed");
        Drag(Gizmo.YPlane, new Vector3(0, 0, 2));
        // A 2-unit drag on z leaves the recorded end more than 1 unit from the copy, so the paste
        // is seen to change it.
        Assert.True(Vector3.Distance(copied, LastMovement(1).toPos) > 1f);

        Fixtures.Do("click " + Tools + "copyPastePanel/pasteButton");

        AssertNear(copied, LastMovement(1).toPos);
        AssertNear(copied, Tooth(1).localPosition);
    }

    [Fact]
    public void TimelineScrubAndPlayShowTheToothAlongItsPath()
    {
        EnterAlignment();
        TapTooth(1);
        Vector3 start = Tooth(1).localPosition;
        Drag(Gizmo.YPlane, new Vector3(2, 0, 0));
        Vector3 end = Tooth(1).localPosition;
        int steps = timeline.getLowerKeysteps().Last();
        Assert.True(steps >= 2, "steps " + steps);

        // Step one shows the tooth at its start. Clicking the middle cell (Cell plus steps / 2,
        // e.g. TimeLineCell2 for 4 steps) should show it between 20% and 80% of the way along its
        // path.
        Fixtures.Do("click TimelineController/setFirstTimelineStep");
        AssertNear(start, Tooth(1).localPosition);
        Fixtures.Do("click " + Cell + steps / 2);
        // The fraction of the full path covered so far, e.g. 1 unit out of 2 gives 0.5.
        float t = Vector3.Distance(start, Tooth(1).localPosition) / Vector3.Distance(start, end);
        Assert.InRange(t, 0.2f, 0.8f);

        Fixtures.Do("click TimelineController/startCellSelectable");
        Fixtures.Do("click TimelineController/playButton");
        // Playback from the start cell runs until currentPlayingStep reaches the last keystep,
        // waiting at most 600 frames. Five more frames confirm it stays there and ends within 1e-2
        // of the end pose.
        Fixtures.RunUntil(() => timeline.currentPlayingStep == steps, 600);
        Frames(5);
        Assert.Equal(steps, timeline.currentPlayingStep);
        AssertNear(end, Tooth(1).localPosition, 1e-2f);
    }

    [Fact]
    public void KeystepsAreAddedMidwayDeletedAndExtendedWithUndo()
    {
        int steps = MoveAToothInPlanning();
        // Selects the middle step, e.g. cell 3 when the last keystep is 6.
        Fixtures.Do("click " + Cell + steps / 2);

        // A goal added there gives tooth 1 a second movement and the timeline a second keystep,
        // while the last keystep stays where it was.
        Fixtures.Do("click TimelineController/timelineAddLowerGoalButton");
        Assert.Equal(2, jc.teethModels[1].movements.Count);
        Assert.Equal(2, timeline.getLowerKeysteps().Count);
        Assert.Equal(steps, timeline.getLowerKeysteps().Last());

        // The goal's cell: its context menu (a right click) deletes it.
        Fixtures.Do("click " + Cell + steps / 2 + " right");
        Fixtures.Do("click " + Menu + "deleteLower");
        Assert.Single(jc.teethModels[1].movements);
        Assert.Single(timeline.getLowerKeysteps());
        // One frame after Undo passes before the restored movement count is checked.
        Undo();
        Frames(1);
        Assert.Equal(2, jc.teethModels[1].movements.Count);

        // At the end a new goal extends the jaw by a step.
        Fixtures.Do("click TimelineController/endCellSelectable");
        // From the end cell, a new goal adds a third movement and a keystep one past the old end.
        Fixtures.Do("click TimelineController/timelineAddLowerGoalButton");
        Assert.Equal(3, jc.teethModels[1].movements.Count);
        Assert.Equal(steps + 1, timeline.getLowerKeysteps().Last());
    }

    [Fact]
    public void AKeystepIsExtendedLeftFromItsCellsMenu()
    {
        int steps = MoveAToothInPlanning();
        // A left click first selects the last keystep's cell. Its right-click menu then extends it
        // to the left, leaving tooth 1 with two movements and the timeline with two keysteps.
        Fixtures.Do("click " + Cell + steps);
        Fixtures.Do("click " + Cell + steps + " right");
        Fixtures.Do("click " + Menu + "extendLowerLeft");
        Assert.Equal(2, jc.teethModels[1].movements.Count);
        Assert.Equal(2, timeline.getLowerKeysteps().Count);
    }

    [Fact]
    public void MovingAToothOnAStepBetweenKeystepsAsksFirstAndYesMakesTheStepAKeystep()
    {
        int steps = MoveAToothInPlanning();
        Fixtures.Do("click " + Cell + steps / 2);

        // Moving on a step that is not a keystep opens the dialog. The movement list stays
        // unchanged until the dialog is answered.
        Drag(Gizmo.YPlane, new Vector3(0, 0, 1));
        Assert.True(align.teethNotInKeystepDialogHandler.gameObject.activeInHierarchy);
        Assert.Single(jc.teethModels[1].movements);
        // Yes makes the middle step a keystep: tooth 1 gets a second movement, the first keystep
        // becomes steps / 2, and the first movement ends at the tooth's current pose.
        Fixtures.Do("click " + Stage + "teethNotInKeystepDialogHandler/doYesAction");

        Assert.Equal(2, jc.teethModels[1].movements.Count);
        Assert.Equal(steps / 2, timeline.getLowerKeysteps()[0]);
        AssertNear(Tooth(1).localPosition, jc.teethModels[1].movements[0].toPos);
    }

    /// <summary>
    /// The collision markers currently active in the scene, re-queried on every call.
    /// </summary>
    IEnumerable<CollisionPlace> Markers() => UnityEngine.Object.FindObjectsOfType<CollisionPlace>().Where(p => p.gameObject.activeInHierarchy);

    [Fact]
    public void TwoOverlappingTeethAreReportedAsACollisionAndHidingItMovesThemApart()
    {
        EnterAlignment();
        // After the neighbour check and 30 frames, no pair whose indices sum to 3 (teeth 1 and 2,
        // or 0 and 3) shows a negative value.
        Fixtures.Do("click " + Functions + "computeSameJawCollisions");
        Frames(30);
        Assert.DoesNotContain(Markers(), p => p.toothIndex + p.toothIndexSecond == 3 && p.text.text.Contains("-"));

        TapTooth(1);
        // Pushing tooth 1 by 3.5 along x drives it into tooth 2. RunUntil waits up to 120 frames
        // for that pair's marker, in either index order.
        Drag(Gizmo.YPlane, new Vector3(3.5f, 0, 0));
        Fixtures.RunUntil(() => Markers().Any(p => new[] { p.toothIndex, p.toothIndexSecond }.OrderBy(i => i).SequenceEqual(new[] { 1, 2 })), 120);
        // The marker of the pair shows the overlap (negative) in mm.
        var marker = Markers().Single(p => new[] { p.toothIndex, p.toothIndexSecond }.OrderBy(i => i).SequenceEqual(new[] { 1, 2 }));
        Assert.Equal(0, marker.jawIndex);
        // The marker text is parsed with the invariant culture and must fall between -2.5 and -1.
        Assert.InRange(float.Parse(marker.text.text, System.Globalization.CultureInfo.InvariantCulture), -2.5f, -1f);

        float before = Vector3.Distance(Tooth(1).position, Tooth(2).position);
        // The pair's marker (one per neighbour pair on the jaw) hides it.
        var markers = jc.GetComponentsInChildren<CollisionVisibilityOverrideController>().ToList();
        // The pair's index among the jaw's override controllers, plus one because the [n] selector
        // counts from 1, picks the clone whose hide button is clicked.
        Fixtures.Do($"click StateManager/templateObject(Clone)/collisionVisibilityOverrideTemplateGO(Clone)[{markers.FindIndex(m => (m.toothIndex, m.toothIndex2) is (1, 2) or (2, 1)) + 1}]/hideButton");
        // The teeth get 60 frames to move apart before the distance is measured again.
        Frames(60);
        // Each tooth steps aside by about half the overlap, along the arch.
        Assert.InRange(Vector3.Distance(Tooth(1).position, Tooth(2).position) - before, 1.5f, 2.5f);
        Assert.DoesNotContain(Markers(), p => p.toothIndex == 1 && p.toothIndexSecond == 2 && p.text.text.StartsWith("-"));
        Undo();
        // Undo restores the original centre distance to 2 decimal places.
        Assert.Equal(before, Vector3.Distance(Tooth(1).position, Tooth(2).position), 2);
    }

    [Fact]
    public void AttachmentIsAddedChangedResizedMovedAndRemovedFromItsSlotMenuWithUndo()
    {
        EnterAlignment();
        TapTooth(1);
        var panel = align.toothToolController;
        // Panel 1 holds the attachments. Slot 0's select button opens the menu whose type buttons
        // place an attachment on the selected tooth.
        Fixtures.Do("click " + Functions + "setPanel(1)");
        Fixtures.Do("click " + Tools + "attachmentsPanel/attachementSelectors/slot0/selectButton");
        string menu = Tools + "attachmentsPanel/menuHandler/";

        Fixtures.Do("click " + menu + "typeButtonsHolder/rect_horizontal");
        ToothAttachment added = jc.teethModels[1].attachements[0];
        Assert.Equal("rect_horizontal", added.attachementId);
        // The attachment is parented to the tooth, so its local position is in the tooth's space
        // and lies 2 to 6 units from the tooth's origin.
        Assert.Equal(Tooth(1), added.boundGO.transform.parent);
        // Seated on the tooth's buccal surface, off its centre.
        Vector3 seated = added.boundGO.transform.localPosition;
        Assert.InRange(seated.magnitude, 2f, 6f);
        // Slot 0's name label shows the readable name of the chosen type.
        Assert.StartsWith("Rectangular horizontal", panel.attachementSelectors[0].nameText.text);

        // Height and type change in place on the same slot. The type change keeps HIGH, as the
        // undo checks at the end confirm.
        Fixtures.Do("click " + menu + "highButton");
        Assert.Equal(AttachementHeight.HIGH, jc.teethModels[1].attachements[0].height);
        Fixtures.Do("click " + menu + "typeButtonsHolder/ellipsoid");
        Assert.Equal("ellipsoid", jc.teethModels[1].attachements[0].attachementId);

        // Dragged sideways over the tooth with its grab sphere.
        Frames(1);
        // A frame passes first, then the drag runs 1.5 units along the tooth's own right axis,
        // turned into world space, and must move the attachment more than 0.5.
        Vector3 beforeMove = added.boundGO.transform.localPosition;
        Drag(added.boundGO.GetComponentInChildren<DragMovableAttachment>().gameObject, Tooth(1).TransformDirection(Vector3.right) * 1.5f);
        Vector3 moved = added.boundGO.transform.localPosition;
        Assert.True(Vector3.Distance(beforeMove, moved) > 0.5f, $"moved {beforeMove} -> {moved}");

        Fixtures.Do("click " + menu + "removeButton");
        // Removal sets the slot to null and destroys the bound object. Unity's == null treats a
        // destroyed object as null.
        Assert.Null(jc.teethModels[1].attachements[0]);
        Assert.True(added.boundGO == null);

        // The first Undo brings back the removed attachment with its type, height and moved
        // position. The second Undo reverts the drag, so each action is its own undo step.
        Undo();
        Assert.Equal("ellipsoid", jc.teethModels[1].attachements[0].attachementId);
        Assert.Equal(AttachementHeight.HIGH, jc.teethModels[1].attachements[0].height);
        AssertNear(moved, jc.teethModels[1].attachements[0].boundGO.transform.localPosition, 1e-2f);
        Undo();
        AssertNear(beforeMove, jc.teethModels[1].attachements[0].boundGO.transform.localPosition, 1e-2f);
    }

    [Fact]
    public void RemovedToothIsHiddenFromStepOneAndUndoBringsItBack()
    {
        EnterAlignment();
        TapTooth(2);

        // Removal goes through the confirmation overlay, and Btn_Remove confirms it.
        Fixtures.Do("click " + Tools + "onRemoveToothButton");
        Fixtures.Do("click Canvas/CreditConfirmOverlay/Card/Btn_Remove");
        Frames(1);

        // removedAtStep becomes 1 and only that tooth's renderer is turned off. Undo resets it to
        // -1, the value for a tooth that was not removed.
        Assert.Equal(1, jc.teethModels[2].removedAtStep);
        Assert.False(Tooth(2).GetComponent<MeshRenderer>().enabled);
        Assert.True(Tooth(1).GetComponent<MeshRenderer>().enabled);
        Undo();
        Frames(1);
        Assert.Equal(-1, jc.teethModels[2].removedAtStep);
        Assert.True(Tooth(2).GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void RemovedToothShowsBeforeItsStepAndIsHiddenAfterItAlsoWhenReopened()
    {
        EnterAlignment(withUpper: true);
        // The upper jaw hidden, so that the lower tooth is tapped from the top.
        Fixtures.Do("click StateManager/jawVisibilityController/noTopOpaqueBottomHandler");
        TapTooth(2);
        Fixtures.Do("click " + Tools + "onRemoveToothButton");
        Fixtures.Do("click Canvas/CreditConfirmOverlay/Card/Btn_Remove");

        // At step one the removed tooth is drawn and its click detector is enabled. At the end
        // cell it is hidden.
        Fixtures.Do("click TimelineController/setFirstTimelineStep");
        Assert.True(Tooth(2).GetComponent<MeshRenderer>().enabled);
        Assert.True(Tooth(2).GetComponent<ModelPreciseClickDetector>().enabled); // shown, it takes taps
        Fixtures.Do("click TimelineController/endCellSelectable");
        Assert.False(Tooth(2).GetComponent<MeshRenderer>().enabled);

        // The workspace is saved and then reopened from its saved vis file with a freshly written
        // scan.
        sm.GetComponent<WorkspaceLoader>().saveWorkspace();
        Fixtures.OpenJawScan(Fixtures.JawScanStl(Fixtures.TempFolder("scan")), sm.GetComponent<WorkspaceLoader>().getIosAppInfo().visFileUrl);
        var jaws = UnityEngine.Object.FindAnyObjectByType<JawModelInitializer>();
        // Waits up to 600 frames for the loader overlay to hide and the reloaded lower jaw to have
        // four teeth. The condition reassigns jc, so Tooth() reads the new jaw.
        Assert.True(Fixtures.RunUntil(() => !jaws.GetComponent<WorkspaceLoader>().loaderGO.activeSelf && (jc = jaws.getJCByJawType(ModelHandler.ModelJawType.LOWER)).teethModels.Count == 4, 600));
        Assert.False(Tooth(2).GetComponent<MeshRenderer>().enabled);
        Fixtures.Do("click TimelineController/setFirstTimelineStep");
        Assert.True(Tooth(2).GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void ComparisonScanPickedInTheCompareDialogIsLoadedBesideTheJaw()
    {
        EnterAlignment();
        string scan = Fixtures.JawScanStl(Fixtures.TempFolder("compare"), "compare.stl");

        // Compare mode opens the import dialog. The picked file is assigned to the lower jaw, and
        // the test waits for lowerJawUrl to be set before confirming.
        Fixtures.Do("click " + Functions + "switchToCompareMode");
        var dialog = align.compareModelImportController;
        Assert.True(dialog.gameObject.activeInHierarchy);
        Fixtures.Do("pick " + scan);
        Fixtures.Do("click " + Stage + "compareModelImportController/lowerJawButton");
        Fixtures.RunUntil(() => dialog.lowerJawUrl != null, 120);
        Fixtures.Do("click " + Stage + "compareModelImportController/confirmButton");

        ModelHandler mh = jc.mh;
        Assert.True(mh.compareObjectLoaded);
        Mesh compare = mh.compareObjectGO.GetComponent<MeshFilter>().mesh;
        // A mesh stores three indices per triangle, so the loaded mesh's triangles array must hold
        // three times the scan's triangle count.
        Assert.Equal(Fixtures.JawScan().TriangleCount * 3, compare.triangles.Length);
        // Centred on its own centroid, which sits where the scan lies: over the jaw.
        Assert.True(Vector3.Distance(mh.compareObjectGO.transform.position, mh.transform.position) < 5f);
    }

    [Fact]
    public void TwinBlockLateralWingsShowForTheLowerJawOnly()
    {
        // The installed wing models, as the app ships them in its streaming assets.
        EnterAlignment(() =>
        {
            // Four STL files named for the four wings, all the same dome mesh, are written into
            // the app's streaming assets under Wings.
            string wings = System.IO.Path.Combine(Application.streamingAssetsPath, "Wings");
            System.IO.Directory.CreateDirectory(wings);
            foreach (string name in new[] { "Wing UR", "Wing UL", "Wing LR", "Wing LL" })
                Fixtures.WriteBinaryStl(System.IO.Path.Combine(wings, name + ".stl"), Fixtures.Triangles(Fixtures.Dome(3, 2, 8)));
        });

        // The markers tab's model page: its first row switches the twin block lateral wings.
        Fixtures.Do("click " + Functions + "setPanel(1)");
        // Tab1 is the markers tab's model page, and Row_0 toggles the wings.
        Fixtures.Do("click " + Tools + "attachmentsPanel/PanelTabBar/Pill/Tab1");
        Fixtures.Do("click " + Tools + "attachmentsPanel/wingsPanel/Row_0");

        Assert.True(WingsManager.instance.wingsEnabled);
        var lower = WingsManager.instance.getLowerWingMeshFilters();
        // Exactly the two lower wings are active, each with the dome's triangle count times 3
        // indices, while every upper wing stays inactive. Clicking the same row again hides the
        // lower ones.
        Assert.Equal(2, lower.Count);
        Assert.All(lower, mf => { Assert.True(mf.gameObject.activeInHierarchy); Assert.Equal(Fixtures.Dome(3, 2, 8).TriangleCount * 3, mf.sharedMesh.triangles.Length); });
        Assert.All(WingsManager.instance.getUpperWingMeshFilters(), mf => Assert.False(mf.gameObject.activeInHierarchy));
        Fixtures.Do("click " + Tools + "attachmentsPanel/wingsPanel/Row_0");
        Assert.All(lower, mf => Assert.False(mf.gameObject.activeInHierarchy));
    }

    [Fact]
    public void GapOpenedBetweenTwoTeethTakesAPonticWithUndo()
    {
        EnterAlignment();
        TapTooth(2);
        // Dragging tooth 2 by 4 along x opens a gap after tooth 1. detectGaps must report exactly
        // that pair, 4.5 to 7 wide.
        Drag(Gizmo.YPlane, new Vector3(4, 0, 0));

        var gap = jc.ponticSet.detectGaps().Single(g => g.leftToothIndex == 1 && g.rightToothIndex == 2);
        Assert.InRange(gap.widthMm, 4.5f, 7f);
        // The markers tab's model page lists the gaps' free slots; the row of this gap's first slot (id 264: jaw 0, teeth 1 and
        // 2, slot 0) takes a pontic by its "+".
        Fixtures.Do("click " + Functions + "setPanel(1)");
        Fixtures.Do("click " + Tools + "attachmentsPanel/PanelTabBar/Pill/Tab1");
        // The add button lists the free slots. The control named Remove on the slot's row is the
        // one clicked to place the pontic.
        Fixtures.Do("click " + Tools + "attachmentsPanel/wingsPanel/PonticSection/AddPonticButton");
        Fixtures.Do("click " + Tools + "attachmentsPanel/wingsPanel/PonticSection/PonticRows/Pontic_264/Remove");

        var pontic = jc.ponticSet.instances.Single();
        // The single pontic takes the gap's first suggested FDI number and sits between the two
        // teeth, at least 2 units from each along x.
        Assert.Equal(gap.suggestedFdi[0], pontic.fdi);
        Assert.True(pontic.go.activeInHierarchy);
        Assert.InRange(pontic.go.transform.position.x, Tooth(1).position.x + 2, Tooth(2).position.x - 2);
        Undo();
        Assert.Empty(jc.ponticSet.instances);
    }

    [Fact]
    public void DraggingAnArchCurvePointMovesTheTeethAlongWithUndo()
    {
        EnterAlignment();
        // The end poses of all four teeth before the edit, compared after the drag and again after
        // Undo.
        var before = jc.teethModels.Select(t => t.movements.Last().toPos).ToList();

        Fixtures.Do("click " + Tools + "toothMovePanel/onArchCurveToggle");
        Frames(1);
        Assert.Equal(AlignStageController.AlignStageMode.ARCH_CURVE_MODE, align.currentMode);
        // The second control point by pointIndex is dragged 3 units along z. At least one tooth's
        // end must move more than 0.5 forward on z.
        var point = UnityEngine.Object.FindObjectsOfType<ArchCurveControlPointDrag>().OrderBy(p => p.pointIndex).ElementAt(1);
        Fixtures.Drag(point.transform.position, point.transform.position + new Vector3(0, 0, 3));

        var after = jc.teethModels.Select(t => t.movements.Last().toPos).ToList();
        Assert.Contains(Enumerable.Range(0, 4), i => after[i].z - before[i].z > 0.5f);
        Undo();
        // One Undo puts every tooth's end pose back.
        Assert.All(Enumerable.Range(0, 4), i => AssertNear(before[i], jc.teethModels[i].movements.Last().toPos));
    }

    [Fact]
    public void EditingTheOcclusionTurnsTheWholeJawWithItsRingWithUndo()
    {
        EnterAlignment();
        Fixtures.Do("click " + Functions + "switchToEditOcclusion");
        // YRotate is the occlusion gizmo's ring. An 8-unit tangent drag around the jaw's position
        // must turn the whole jaw by 5 to 40 degrees, and the occlusion handler must record that
        // same rotation.
        GameObject ring = jc.modifyOcclusionGizmoGO.transform.Find("YRotate").gameObject;
        Assert.True(ring.activeInHierarchy);
        Quaternion start = jc.transform.rotation;

        Vector3 grab = ring.transform.TransformPoint(ring.GetComponent<BoxCollider>().center);
        Drag(ring, Vector3.Cross(Vector3.up, grab - jc.transform.position).normalized * 8);

        float turned = Quaternion.Angle(start, jc.transform.rotation);
        Assert.InRange(turned, 5f, 40f);
        Assert.Equal(0f, Quaternion.Angle(jc.transform.rotation, jc.modifiedOcclusionHandler.modifiedOcclusionRotation), 2);
        Undo();
        Assert.Equal(0f, Quaternion.Angle(start, jc.transform.rotation), 2);
    }

    [Fact]
    public void GizmoOfSeveralTeethMovesThemTogetherAndRecordsEach()
    {
        EnterAlignment();
        TapTooth(0);
        TapTooth(1);
        Vector3 start0 = Tooth(0).localPosition, start1 = Tooth(1).localPosition;

        // One gizmo drives both selected teeth. Each moves 1.6 to 2.4 on z and gets its own
        // movement record, and a single Undo reverts both.
        Drag(Gizmo.YPlane, new Vector3(0, 0, 2));

        Assert.InRange(Tooth(0).localPosition.z - start0.z, 1.6f, 2.4f);
        Assert.InRange(Tooth(1).localPosition.z - start1.z, 1.6f, 2.4f);
        AssertNear(Tooth(0).localPosition, LastMovement(0).toPos);
        AssertNear(Tooth(1).localPosition, LastMovement(1).toPos);
        Undo();
        AssertNear(start0, LastMovement(0).toPos);
        AssertNear(start1, LastMovement(1).toPos);
    }

    [Fact]
    public void EmptyRefinementFreezesTheStepsUpToItSoTheirTeethTakeNoGizmo()
    {
        // The flag is static, so its prior value is kept here and restored in finally, even when
        // an assertion fails.
        bool flag = TeldezoFeatureFlags.Refinement;
        TeldezoFeatureFlags.Refinement = true; // the refinement feature, off by default
        try
        {
            // The middle step of the moved tooth's path, e.g. 3 for a last keystep of 6.
            int step = MoveAToothInPlanning() / 2;

            // The step's cell, selected, opens its context menu by a right click.
            Fixtures.Do("click " + Cell + step);
            Fixtures.Do("click " + Cell + step + " right");
            // The refinement goes through the compare dialog. Confirming without picking a scan
            // leaves it empty.
            Fixtures.Do("click " + Menu + "AddRefinement");
            var dialog = align.compareModelImportController;
            Assert.True(dialog.gameObject.activeInHierarchy);
            Fixtures.Do("click " + Stage + "compareModelImportController/confirmButton");

            // The refinement starts at the chosen step and records at least one frozen count.
            Assert.Equal(step, jc.refinementStartStep);
            Assert.True(jc.refinementFrozenCounts.Count > 0);
            // On the step before the refinement, a tap off the jaw clears the selection. Tooth 2
            // can still be selected, but no gizmo appears for it.
            Fixtures.Do("click " + Cell + (step - 1));
            Fixtures.Tap(new Vector3(0, 0, -30));
            TapTooth(2);
            Assert.Equal(new[] { (0, 2) }, align.selectedTeeth);
            Assert.Null(Gizmo);
            // The refinement's own step is frozen too.
            Fixtures.Do("click " + Cell + step);
            // On the refinement's own step, the same tap sequence also yields no gizmo.
            Fixtures.Tap(new Vector3(0, 0, -30));
            TapTooth(2);
            Assert.Null(Gizmo);
        }
        finally { TeldezoFeatureFlags.Refinement = flag; }
    }
}
