/*
 * Builds the on-screen markers for tooth collisions. Intersection segments become world-space
 * points, which are chained by nearest neighbour and split into groups at gaps. A label bubble is
 * placed at an offset from the points' centroid. The license flag picks the template. Later, the
 * draw methods restyle a marker's bubble and text from a measured length, and separate helpers
 * create the add/hide overrider controls and toggle their buttons.
 */
using g3;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CollisionVisualizer : MonoBehaviour
{
	public GameObject editableOutlinerTemplateGO;
	public GameObject viewerOutlinerTemplateGO;
	public GameObject collisionVisibilityOverrideTemplateGO;

	/// <summary>
	/// World-unit distances from the collision centre to the bubble: forward is horizontal across
	/// the jaw curve, and upward is flipped for a jaw that is not UPPER.
	/// </summary>
	private const float BUBBLE_FORWARD_OFFSET = 8;
	private const float BUBBLE_UPWARD_OFFSET = 10;

	/// <summary>
	/// Returns null when there are no segments. Otherwise only point0 of each segment is used,
	/// rotated by rot and then shifted by pos, which places the outline in the jaw's positioned
	/// frame.
	/// </summary>
	public GameObject createCollisionWithOutline(DMeshAABBTree3.IntersectionsQueryResult intersectionsQueryResult, JawComposite targetJaw, Vector3 pos, Quaternion rot, Transform parentTransform, int toothIndex1, int toothIndex2, CollisionDetector collisionDetector, bool hasMetLicense)
    {
        if (intersectionsQueryResult.Segments.Count > 0) {
			GameObject resultObj = null;
			if (hasMetLicense)
			{
                resultObj = Instantiate(editableOutlinerTemplateGO, Vector3.zero, Quaternion.identity, parentTransform);
            } else
			{
				resultObj = Instantiate(viewerOutlinerTemplateGO, Vector3.zero, Quaternion.identity, parentTransform);
			}
            Vector3[] positions = new Vector3[intersectionsQueryResult.Segments.Count];

            for (int i = 0; i < intersectionsQueryResult.Segments.Count; i++)
            {
                positions[i] = (rot * (Vector3)intersectionsQueryResult.Segments[i].point0) + pos;
            }

            // sort by local distance
            if (positions.Length > 1)
            {
                // Greedy chain: for each i, the nearest remaining point among i+1..end is swapped
                // into slot i+1. Example: x = 0, 5, 1 becomes 0, 1, 5. The cost is quadratic in
                // the segment count.
                for (int i = 0; i < positions.Length - 1; i++)
                {
                    int indexToSwap = i + 1;
                    int initialIndex = indexToSwap;
                    float minDistance = Vector3.Distance(positions[i], positions[indexToSwap]);
                    indexToSwap++;
                    while (indexToSwap < positions.Length)
                    {
                        float distance = Vector3.Distance(positions[i], positions[indexToSwap]);
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            initialIndex = indexToSwap;
                        }
                        indexToSwap++;
                    }

                    Vector3 swapPlaceholder = positions[i + 1];
                    positions[i + 1] = positions[initialIndex];
                    positions[initialIndex] = swapPlaceholder;
                }
            }

			List<List<Vector3>> groupsOfCollisions = new List<List<Vector3>>();

            List<Vector3> currentCollisionGroup = new List<Vector3>();
            currentCollisionGroup.Add(positions[0]);

            for (int i = 1; i < positions.Length; i++)
            {
                // A jump of more than one unit between consecutive points starts a new group. For
                // example, 0, 0.5, 3, 3.4 gives {0, 0.5} and {3, 3.4}.
                if (Vector3.Distance(positions[i - 1], positions[i]) > 1)
                {
					groupsOfCollisions.Add(currentCollisionGroup);
                    currentCollisionGroup = new List<Vector3>();
                }

                currentCollisionGroup.Add(positions[i]);
            }

			// The loop only closes a group at a gap, so the last group is added here, and there is
			// always at least one group.
			groupsOfCollisions.Add(currentCollisionGroup);

            Vector3 centerPos = MeshMeasurements.Centroid(positions);


            CollisionPlace collisionPlace = resultObj.GetComponent<CollisionPlace>();
            collisionPlace.setBubblePos(centerPos, getCollisionBubblePos(centerPos, targetJaw));
            // This placeholder is overwritten by drawAsSameJawCollision or
            // drawAsPositiveCollision.
            collisionPlace.text.text = "?.?";
            collisionPlace.jawIndex = targetJaw.jawIndex;
            collisionPlace.toothIndex = toothIndex1;
            collisionPlace.toothIndexSecond = toothIndex2;
            collisionPlace.assignedCollisionDetector = collisionDetector;

            // A single group uses the object's own LineRenderer through all the points in chain
            // order. With several groups, CollisionPlace draws one outline per group.
            if (groupsOfCollisions.Count == 1)
            {
                LineRenderer line = resultObj.GetComponent<LineRenderer>();
                line.widthMultiplier = 0.2f;
                line.positionCount = positions.Length;
                line.SetPositions(positions);
            }
			else
			{
				collisionPlace.createMultipleOutlines(groupsOfCollisions);
			}

			return resultObj;
        }

		return null;
    }

	/// <summary>
	/// Same marker setup as the outlined version, but with no line, and pos is used as given, with
	/// no rotation or offset.
	/// </summary>
	public GameObject createCollisionWithoutOutline(JawComposite targetJaw, Vector3 pos, Transform parentTransform, int toothIndex1, int toothIndex2, CollisionDetector collisionDetector, bool hasMetLicense)
	{
		GameObject resultObj = null;
		if (hasMetLicense)
		{
			resultObj = Instantiate(editableOutlinerTemplateGO, Vector3.zero, Quaternion.identity, parentTransform);
		}
		else
		{
			resultObj = Instantiate(viewerOutlinerTemplateGO, Vector3.zero, Quaternion.identity, parentTransform);
		}

		CollisionPlace collisionPlace = resultObj.GetComponent<CollisionPlace>();
		collisionPlace.setBubblePos(pos, getCollisionBubblePos(pos, targetJaw));
		collisionPlace.text.text = "?.?";
		collisionPlace.jawIndex = targetJaw.jawIndex;
		collisionPlace.toothIndex = toothIndex1;
		collisionPlace.toothIndexSecond = toothIndex2;
		collisionPlace.assignedCollisionDetector = collisionDetector;
		return resultObj;
	}

    /// <summary>
    /// The direction of the jaw curve comes from its points at x and x−0.1, and crossing it with
    /// world up gives a horizontal normal. Example: a curve along +X gives (0,0,1), so the bubble
    /// moves 8 along +Z and 10 up for an upper jaw. If both curve points coincide, only the
    /// vertical offset remains.
    /// </summary>
    private Vector3 getCollisionBubblePos(Vector3 centerPos, JawComposite jc)
    {
        Vector3 dir = (jc.getJawCurvePos(centerPos.x) - jc.getJawCurvePos(centerPos.x - 0.1f));
        Vector3 forwardDir = Vector3.Cross(dir.normalized, Vector3.up);
        Vector3 upDir = (jc.mh.jawType == ModelHandler.ModelJawType.UPPER ? 1 : -1) * BUBBLE_UPWARD_OFFSET * Vector3.up;
        Vector3 forwardOffset = BUBBLE_FORWARD_OFFSET * forwardDir;
        return upDir + forwardOffset + centerPos;
    }

    /// <summary>
    /// Orders points by the signed angle, about axis, from center−p to cAxis; equal angles compare
    /// as 0. Compare unboxes both arguments as Vector3.
    /// </summary>
    private class RoundVerticleSorter : IComparer
	{
		private Vector3 center;
		private Vector3 axis;
		private Vector3 cAxis;

		public RoundVerticleSorter(Vector3f center, Vector3f axis, Vector3f cAxis)
		{
			this.center = center;
			this.axis = axis;
			this.cAxis = cAxis;
		}

		public int Compare(object x, object y)
		{
			Vector3 p1 = (Vector3)x;
			Vector3 p2 = (Vector3)y;

			float p1signed = Vector3.SignedAngle(center - p1, cAxis, axis);
			float p2signed = Vector3.SignedAngle(center - p2, cAxis, axis);

			if (p1signed > p2signed)
			{
				return 1;
			}
			else if (p1signed < p2signed)
			{
				return -1;
			}

			return 0;
		}
	}

	/// <summary>
	/// Placed directly at pos; the license flag becomes shouldShowEditButtons, which gates the two
	/// button-toggle helpers below.
	/// </summary>
	public GameObject createVisibilityOverrider(JawComposite targetJaw, Vector3 pos, Transform parentTransform, CollisionDetector collisionDetector, int toothIndex1, int toothIndex2, bool hasMetLicense)
	{
		GameObject resultObj = Instantiate(collisionVisibilityOverrideTemplateGO, pos, Quaternion.identity, parentTransform);
        CollisionVisibilityOverrideController collisionVisibilityOverrideController = resultObj.GetComponent<CollisionVisibilityOverrideController>();
		collisionVisibilityOverrideController.jawIndex = targetJaw.jawIndex;
        collisionVisibilityOverrideController.toothIndex = toothIndex1;
        collisionVisibilityOverrideController.toothIndex2 = toothIndex2;
        collisionVisibilityOverrideController.assignedCollisionDetector = collisionDetector;
		collisionVisibilityOverrideController.shouldShowEditButtons = hasMetLicense;

        return resultObj;
	}

	public void setCollisionVisibilityOverriderAsNotShown(GameObject visibilityOverrider)
	{
        visibilityOverrider.GetComponent<CollisionVisibilityOverrideController>().setAddAvailable();
    }

    public void setCollisionVisibilityOverriderAsShown(GameObject visibilityOverrider)
	{
        visibilityOverrider.GetComponent<CollisionVisibilityOverrideController>().setHideAvailable();
    }

    /// <summary>
    /// Same-jaw collisions show a negative value. Above an absolute 0.05 the bubble is yellow, the
    /// text has one optional decimal (1.26 gives -1.3), and the outline is forced visible.
    /// Otherwise the bubble is white, shows 0, and the outline is hidden.
    /// </summary>
    internal void drawAsSameJawCollision(GameObject targetGameObject, double measuredIntersectionLength)
	{
        CollisionPlace collisionPlace = targetGameObject.GetComponent<CollisionPlace>();
        targetGameObject.GetComponent<CollisionPlace>().setAsCollisionInSameJaw();

        if (Mathf.Abs((float)measuredIntersectionLength) > 0.05)
        {
            targetGameObject.GetComponent<CollisionPlace>().setBubbleBackgroundColor(TeldezoColors.yellowColor);
            collisionPlace.text.text = string.Format("-{0:0.#}", measuredIntersectionLength);
            targetGameObject.GetComponent<CollisionPlace>().overrideCollisionOutlineVisibility(true);
        }
        else
        {
            targetGameObject.GetComponent<CollisionPlace>().setBubbleBackgroundColor(TeldezoColors.whiteColor);
            targetGameObject.GetComponent<CollisionPlace>().overrideCollisionOutlineVisibility(false);
            collisionPlace.text.text = "0";
        }
    }

	internal void drawAsDifferentJawsCollision(GameObject targetGameObject)
	{
        targetGameObject.GetComponent<CollisionPlace>().setAsCollisionBetweenDifferentJaws();
    }

    /// <summary>
    /// The text always shows the length (0.04 prints 0); only the colour depends on 0.05, with
    /// azure above it and white otherwise, and the outline's visibility is left unchanged.
    /// </summary>
    internal void drawAsPositiveCollision(GameObject targetGameObject, double measuredIntersectionLength)
	{
        CollisionPlace collisionPlace = targetGameObject.GetComponent<CollisionPlace>();
        collisionPlace.text.text = string.Format("{0:0.#}", measuredIntersectionLength);
        targetGameObject.GetComponent<CollisionPlace>().setAsPositiveCollision();
        if (Mathf.Abs((float)measuredIntersectionLength) > 0.05)
        {
            targetGameObject.GetComponent<CollisionPlace>().setBubbleBackgroundColor(TeldezoColors.azureColor);
        }
        else
        {
            targetGameObject.GetComponent<CollisionPlace>().setBubbleBackgroundColor(TeldezoColors.whiteColor);
        }
    }
}
