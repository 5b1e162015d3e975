/*
 * Adds contact points to an enemy model so attacks can target its head, torso, lower body or
 * ground. Bind builds the node tree once, then places each point from CombatPortraits.RigProfile
 * whenever the bound texture changes; ForAction picks a socket for an action id and Anchor returns
 * that socket's transform.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI {
	/// <summary>Contact sockets on an enemy battler model, placed at the
	/// normalized points of the portrait's rig profile.</summary>
	public sealed class EnemyContactRig : MonoBehaviour {
		public enum Socket { Head, Torso, LowerBody, Ground }
		private RectTransform skeleton, body, head, torso, lower, ground;
		/// <summary>
		/// Remember which texture the points were placed for, so repeat binds with the same texture
		/// skip the profile lookup.
		/// </summary>
		private Texture source; private bool configured;
		public static EnemyContactRig Bind(RectTransform model, Texture texture) {
			// Reuses an existing rig so repeated binds never add a second component.
			EnemyContactRig rig = model.TryGetComponent(out EnemyContactRig existingEnemyContactRig) ? existingEnemyContactRig : model.gameObject.AddComponent<EnemyContactRig>();
			if (rig.skeleton == null) rig.Create(model);
			if (!rig.configured || rig.source != texture) { rig.source = texture;
				var profile = CombatPortraits.RigProfile(texture);
				Place(rig.head, profile.Item1); Place(rig.torso, profile.Item2);
				Place(rig.lower, profile.Item3); Place(rig.ground, profile.Item4);
				rig.configured = true; }
			return rig;
		}
		/// <summary>
		/// Unlisted action ids land on the torso.
		/// </summary>
		public static Socket ForAction(string actionId) {
			switch (actionId) { case "rogue_hamstring": return Socket.LowerBody;
				case "mage_pyroclasm": return Socket.Ground;
				default: return Socket.Torso; }
		}
		public RectTransform Anchor(Socket socket) {
			switch (socket) { case Socket.Head: return head; case Socket.LowerBody: return lower;
				case Socket.Ground: return ground; default: return torso; }
		}
		private void Create(RectTransform model) {
			skeleton = Node("EnemyContactSkeleton", model); Stretch(skeleton);
			body = Node("BodyJoint", skeleton); Stretch(body);
			head = Node("HeadContact", body); torso = Node("TorsoContact", body);
			// Ground hangs from the skeleton rather than the body joint; both stretch over the
			// model, so all points share its frame.
			lower = Node("LowerBodyContact", body); ground = Node("GroundContact", skeleton);
		}
		private static RectTransform Node(string name, RectTransform parent) {
			GameObject item = new GameObject(name, typeof(RectTransform), typeof(LayoutElement));
			RectTransform rect = item.GetComponent<RectTransform>(); item.GetComponent<LayoutElement>().ignoreLayout = true;
			rect.SetParent(parent, false); return rect; }
		private static void Stretch(RectTransform rect) {
			rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
			rect.offsetMin = rect.offsetMax = Vector2.zero; }
		private static void Place(RectTransform rect, Vector2 uv) {
			rect.anchorMin = rect.anchorMax = uv; rect.sizeDelta = rect.anchoredPosition = Vector2.zero; }
	}
}
