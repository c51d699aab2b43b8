/*
 * Computes the two sphere centres and the radius of a vertical capsule around a character. It
 * tries three sources in order: a Y-axis capsule collider scaled to world size, then the world
 * bounds of an enabled collider, then the navigation agent's size placed above the character's
 * position.
 */
namespace Cyvevia.NivalisMods {
	/// <summary>
	/// Computes a character's vertical capsule volume from its collider, falling back to its navigation agent.
	/// </summary>
	internal static class CharacterClearance {
		internal static void Volume(Nivalis.Character character, out UnityEngine.Vector3 lower, out UnityEngine.Vector3 upper,
			out float radius) {
			var collider = character.Collide;
			var capsule = collider?.TryCast<UnityEngine.CapsuleCollider>();
			UnityEngine.Vector3 center;
			float height;
			// Direction 1 is the Y axis; capsules on other axes fall through to the bounds.
			if (capsule != null && capsule.direction == 1) {
				var scale = capsule.transform.lossyScale;
				center = capsule.transform.TransformPoint(capsule.center);
				radius = capsule.radius * UnityEngine.Mathf.Max(UnityEngine.Mathf.Abs(scale.x), UnityEngine.Mathf.Abs(scale.z));
				height = capsule.height * UnityEngine.Mathf.Abs(scale.y);
			}
			else if (collider != null && collider.enabled && collider.bounds.size.sqrMagnitude > 0.01f) {
				var bounds = collider.bounds;
				center = bounds.center;
				radius = UnityEngine.Mathf.Max(bounds.extents.x, bounds.extents.z);
				height = bounds.size.y;
			}
			else {
				var agent = character.Movement.Agent;
				radius = agent.radius;
				height = agent.height;
				// The centre sits half a height, plus the agent's base offset, above the
				// transform.
				center = character.ThisTransform.position + UnityEngine.Vector3.up * (height * 0.5f + agent.baseOffset);
			}

			radius = UnityEngine.Mathf.Max(0.1f, radius);
			// With height 2 and radius 0.5, the spheres sit 0.5 above and below the centre; if
			// height is at most twice the radius, both collapse to the centre.
			var sphereOffset = UnityEngine.Mathf.Max(0f, height * 0.5f - radius);
			lower = center - UnityEngine.Vector3.up * sphereOffset;
			upper = center + UnityEngine.Vector3.up * sphereOffset;
		}
	}
}
