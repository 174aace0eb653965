using UnityEngine;

// A user script written against the old engine API: every call below uses a member or type that the
// stand-in engine marks "(UnityUpgradable)", so AssemblyUpdater rewrites it to the new API.
public static class Player
{
	public static string Spawn()
	{
		var player = new GameObject("Player");
		var body = player.AddComponent<Rigidbody>();
		body.weight = 2;
		body.drag = 0.5f;
		body.ApplyForce(4);

		var label = player.AddComponent<GUIText>();
		label.text = "mass " + body.weight + ", velocity " + body.velocity + ", drag " + body.drag;
		return label.text;
	}
}
