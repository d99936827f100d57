/*
 * Draws a local throw preview as one dynamic mesh of camera-facing quads: Draw steps a Flight
 * simulation into an arc, dashed after contact, adds a ring at the landing point and rebuilds the
 * mesh each call. The material is built once and shared by every instance.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace VolatileScrap {
	internal sealed class ThrowGuide {
		/// <summary>
		/// Quad capacity; Draw uses at most 300 arc quads plus 24 ring quads.
		/// </summary>
		private const int Max = 336;
		private static Material? chalk;
		private readonly GameObject obj;
		private readonly Mesh mesh;
		private readonly Vector3[] points = new Vector3[Max * 4];
		private readonly int[] indices = new int[Max * 6];
		private int used;

		internal bool Visible => obj && obj.activeSelf;
		internal Vector3 End { get; private set; }

		internal ThrowGuide(Transform t) {
			if (!chalk) {
				var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit");
				chalk = new Material(shader) { name = "Volatile | Chalk", hideFlags = HideFlags.HideAndDontSave };
				var color = new Color(.75F, .77F, .79F, .87F);
				if (chalk.HasProperty("_UnlitColor")) chalk.SetColor("_UnlitColor", color);
				if (chalk.HasProperty("_BaseColor")) chalk.SetColor("_BaseColor", color);
				if (chalk.HasProperty("_EmissiveColor")) chalk.SetColor("_EmissiveColor", color.linear * .2F);
				if (chalk.HasProperty("_CullMode")) chalk.SetFloat("_CullMode", (float)CullMode.Off);
				// Only the unlit shader is set up as a transparent surface without depth writes,
				// then validated so HDRP applies the new settings.
				if (shader.name == "HDRP/Unlit") {
					chalk.SetFloat("_SurfaceType", 1);
					chalk.SetFloat("_BlendMode", 0);
					chalk.SetFloat("_TransparentZWrite", 0);
					chalk.SetFloat("_ZTestTransparent", 4);
					chalk.SetFloat("_TransparentCullMode", 0);
					chalk.SetFloat("_EnableFogOnTransparent", 1);
					chalk.renderQueue = 3000;
					HDMaterial.ValidateMaterial(chalk);
				}
			}
			obj = new GameObject("Local throw preview");
			obj.transform.SetParent(t, false);
			mesh = new Mesh { name = "Volatile | Throw preview" };
			mesh.MarkDynamic();
			obj.AddComponent<MeshFilter>().sharedMesh = mesh;
			var render = obj.AddComponent<MeshRenderer>();
			render.sharedMaterial = chalk;
			render.shadowCastingMode = ShadowCastingMode.Off;
			render.receiveShadows = false;
			render.allowOcclusionWhenDynamic = false;
			// Each quad uses vertices v to v+3, laid out by Strip as start minus, start plus, end
			// minus, end plus offset.
			for (int b = 0; b < Max; b++) {
				int vertex = b * 4, i = b * 6;
				indices[i] = vertex;
				indices[i + 1] = vertex + 1;
				indices[i + 2] = vertex + 2;
				indices[i + 3] = vertex + 2;
				indices[i + 4] = vertex + 1;
				indices[i + 5] = vertex + 3;
			}
		}

		internal void Hide() { if (obj && obj.activeSelf) obj.SetActive(false); }
		internal void Dispose() {
			if (mesh) Object.Destroy(mesh);
			if (obj) Object.Destroy(obj);
		}

		private void Strip(Vector3 a, Vector3 b, Vector3 offset) {
			int i = used++ * 4;
			points[i] = a - offset;
			points[i + 1] = a + offset;
			points[i + 2] = b - offset;
			points[i + 3] = b + offset;
		}

		internal void Draw(int k, Transform cam, double seconds) {
			var eye = cam.position;
			var flight = Flight.Launch(k, eye, cam.forward, 0);
			if (!obj.activeSelf) obj.SetActive(true);
			used = 0;
			var toLocal = obj.transform.worldToLocalMatrix;
			float length = 0;

			for (int n = 0; n < 300 && !flight.Stopped && flight.Clock < seconds; n++) {
				var a = flight.Point;
				bool contact = flight.Contacts != 0;
				// The last step is shortened to land on the time limit; with 0.5 seconds and the
				// clock at 0.49, it advances 0.01.
				flight.Advance(k, Mathf.Min(Flight.Step, (float)(seconds - flight.Clock)));
				var b = flight.Point;
				var across = Vector3.Cross(b - a, eye - a);
				// Skips segments within about 0.62 of the eye and those along the view ray, where
				// the width direction degenerates.
				if ((a - eye).sqrMagnitude < .39F || across.sqrMagnitude < .00000000001F) continue;
				length += (b - a).magnitude;
				// After contact the line is dashed: at running length 0.10 it draws, at 0.20 (past
				// 0.155 modulo 0.27) it skips.
				if (contact && length % .27F > .155F) continue;
				// Half width grows 0.0051 per unit of distance, clamped to 0.0045 to 0.074; at 5
				// units it is 0.0255.
				float half = Mathf.Clamp((b - eye).magnitude * .0051F, .0045F, .074F);
				Strip(a, b, across.normalized * half * (contact ? .81F : 1));
			}

			End = flight.Point;
			var right = cam.right;
			var up = cam.up;
			float ring = Mathf.Clamp(Vector3.Distance(End, eye) * .019F, .045F, .285F);
			const int Sides = 24;
			for (int n = 0; n < Sides; n++) {
				// Angles step a twenty-fourth turn from a half-step offset, in the camera's
				// right/up plane so the ring faces the viewer.
				float angle = (n + .5F) * Mathf.PI / (Sides / 2);
				var radial = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
				var tangent = up * Mathf.Cos(angle) - right * Mathf.Sin(angle);
				Strip(End + ring * (radial - .137F * tangent),
					  End + ring * (radial + .137F * tangent),
					  radial * ring * .139F);
			}

			for (int n = 0; n < 4 * used; n++) points[n] = toLocal.MultiplyPoint3x4(points[n]);
			mesh.Clear(false);
			mesh.SetVertices(points, 0, 4 * used);
			mesh.SetTriangles(indices, 0, 6 * used, 0, calculateBounds: true);
		}
	}
}
