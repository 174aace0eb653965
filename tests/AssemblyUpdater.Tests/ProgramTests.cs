using System.IO;
using Xunit;
using static AssemblyUpdater.Tests.Fixture;

namespace AssemblyUpdater.Tests
{
	public class ProgramTests
	{
		const string OldApi = @"using UnityEngine;
public static class Script {
	public static string Run() {
		var body = new GameObject(""g"").AddComponent<Rigidbody>();
		body.weight = 2; body.drag = 0.5f; body.ApplyForce(4);
		var label = body.gameObject.AddComponent<GUIText>();
		label.text = body.weight + "" "" + body.velocity + "" "" + body.drag;
		return label.text;
	}
}";

		[Fact]
		public void Update_AppliesTheEngineChangesAndStampsTheVersion_ThenReportsUpToDate()
		{
			var path = Compile(OldApi);
			Assert.Equal(0, Application.Program.Main(new[] { "-a", path, "-s", SearchPaths, "-v", "2026.1", Engine }));

			Assert.Equal("2 2 0.5", Run(path));
			var il = IL(path);
			Assert.DoesNotContain("weight", il);
			Assert.DoesNotContain("GUIText", il);
			Assert.Contains("UnityEngine.UI.Text::set_text", il);

			var written = File.ReadAllBytes(path);
			Assert.Equal(1, Application.Program.Main(new[] { "-a", path, "-s", SearchPaths, "-v", "2026.1", Engine }));
			Assert.Equal(written, File.ReadAllBytes(path));
		}
	}
}
