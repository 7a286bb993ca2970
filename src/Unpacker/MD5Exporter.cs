/*
 * Writes a skinned mesh as an MD5 version 10 text file inside a directory named from the bigfile
 * and section hashes. Each non-root source bone becomes a joint running from its parent's absolute
 * position to its own, with a bind matrix, inverse and quaternion built by the helper methods.
 * Joints are linked by matching MeshBone ends, and each leaf joint gains a short extra end joint.
 * Every render pass is then written as one mesh block whose vertex weights are stored in the local
 * space of the joint starting at the influencing bone.
 */
using System;
using System.Collections.Generic;
using Microsoft.DirectX;

namespace UnpackTRU.Unpacker
{
	class MD5Exporter
	{
		public static void ExportMD5Mesh(BigfileEntry bigfileEntry, DRMEntry drmEntry, List<MeshRenderPass> meshRenderPasses, MeshBone[] meshBones, double meshScale)
		{
			// For example, hash 0x1A2B, file index 3 and section hash 0xFF give "00001A2B_3_00FF".
			string exportDirName = String.Format("{0:X8}_{1}_{2:X4}", bigfileEntry.hashcode, bigfileEntry.fileIndex, drmEntry.hashcode);
			System.IO.Directory.CreateDirectory(exportDirName);
			string filepath = String.Format("{0}\\model.md5mesh", exportDirName);
			System.IO.StreamWriter stream = new System.IO.StreamWriter(filepath);
			float scale = (float)meshScale;

			List<Bone> convertedBones = new List<Bone>();
			Dictionary<MeshBone, Bone> start2bone = new Dictionary<MeshBone, Bone>();
			Dictionary<MeshBone, Bone> end2bone = new Dictionary<MeshBone, Bone>();

			// Root bones produce no joint, so joint ids follow the order of the non-root bones.
			foreach (MeshBone meshBone in meshBones)
			{
				if (meshBone.parent != null)
				{
					MeshBone.Point start = meshBone.parent.AbsPosition;
					MeshBone.Point end = meshBone.AbsPosition;

					Bone bone = new Bone();
					bone.id = convertedBones.Count;
					bone.start = new Vector3(start.x * scale, start.y * scale, start.z * scale);
					bone.end = new Vector3(end.x * scale, end.y * scale, end.z * scale);
					bone.bind = CalcBoneMatrix(bone);
					bone.invBind = InvertMatrix(bone.bind);
					bone.quaternion = CalcQuaternion(bone.bind);
					bone.boneStart = meshBone.parent;
					bone.boneEnd = meshBone;
					convertedBones.Add(bone);

					// add bone to mapping dictionaries for lookup
					start2bone[bone.boneStart] = bone;
					end2bone[bone.boneEnd] = bone;
				}
			}

			foreach (Bone bone in convertedBones)
			{
				// match start to existing parent end
				if (end2bone.TryGetValue(bone.boneStart, out bone.parent))
				{
					bone.parent.children.Add(bone); // add child to parent
				}
			}

			List<Bone> extraEndBones = new List<Bone>();
			foreach (Bone bone in convertedBones)
			{
				// The extra end joint is 0.5 times scale long along the leaf's direction, e.g. 1
				// unit when scale is 2.
				if (bone.children.Count == 0) // don't have any children, so we'll add a fake end bone
				{
					Bone boneEnd = new Bone();
					// Ids continue after the converted joints, matching their list positions after
					// AddRange.
					boneEnd.id = convertedBones.Count + extraEndBones.Count;
					boneEnd.start = bone.end;

					Vector3 end2boneStart = bone.end - bone.start;
					end2boneStart.Normalize();
					boneEnd.end = boneEnd.start + ((end2boneStart * 0.5f) * scale);

					boneEnd.bind = CalcBoneMatrix(boneEnd);
					boneEnd.invBind = InvertMatrix(boneEnd.bind);
					boneEnd.quaternion = CalcQuaternion(boneEnd.bind);
					boneEnd.parent = bone;
					boneEnd.boneStart = bone.boneEnd;
					boneEnd.boneEnd = null;

					bone.children.Add(boneEnd);

					extraEndBones.Add(boneEnd);
					// Leaf bones start no other joint, so this entry is what lets vertices
					// weighted to a leaf bone find a joint in start2bone.
					start2bone[boneEnd.boneStart] = boneEnd;
				}
			}
			convertedBones.AddRange(extraEndBones);

			stream.WriteLine("MD5Version 10");
			stream.WriteLine("commandline \"\""); // aka your command line
			stream.WriteLine();
			stream.WriteLine("numJoints {0}", convertedBones.Count);
			stream.WriteLine("numMeshes {0}", meshRenderPasses.Count);
			stream.WriteLine();
			stream.WriteLine("joints {");
			foreach (Bone bone in convertedBones)
			{
				// Names are 1-based, while parent indexes are 0-based ids; only x, y, z of the
				// quaternion are written.
				stream.WriteLine( // write in model.md5mesh joints section format: <name> <parent> ( <pos-x> <pos-y> <pos-z> ) ( <orientation-x> <orientation-y> <orientation-z> )
					"   \"Bone{0:D3}\" {1} ( {2} {3} {4} ) ( {5} {6} {7} )",
					bone.id + 1,
					bone.parent != null ? bone.parent.id : -1,
					bone.start.X, bone.start.Y, bone.start.Z,
					bone.quaternion.X, bone.quaternion.Y, bone.quaternion.Z);
			}
			stream.WriteLine("}");
			stream.WriteLine();

			int meshNumber = 0;
			foreach (MeshRenderPass meshRenderPass in meshRenderPasses)
			{
				++meshNumber;
				stream.WriteLine("mesh {");
				stream.WriteLine("   // meshes: Mesh{0:D3}", meshNumber);
				stream.WriteLine("   shader \"{0}\"", "None");
				stream.WriteLine();
				stream.WriteLine("   numverts {0}", meshRenderPass.vertices.Count);

				List<BoneWeight> boneWeights = new List<BoneWeight>();
				for (int i = 0; i < meshRenderPass.vertices.Count; i++)
				{
					MeshVertex meshVertex = meshRenderPass.vertices[i]; // get source vertex part of weighting calculation

					// add vertex to destination mesh
					int weightIndex = boneWeights.Count;
					for (int b = 0; b < 4; ++b) // a given vertex can have up to four bone influencers
					{
						float weightVal = meshVertex.boneWeights[b]; // get vertex bone influence weight value
						// Zero weights are skipped, so a vertex gets between zero and four
						// weights.
						if (weightVal > 0.0f)
						{
							Bone bone = start2bone[meshBones[meshVertex.boneIndices[b]]]; // get bone influencer that is also the start of the bone vertex is weighted to
							// add bone weight to the point the vertex was bound to
							BoneWeight boneWeight = new BoneWeight();
							boneWeight.id = boneWeights.Count;
							boneWeight.bone = bone;
							boneWeight.weight = weightVal;
							Vector4 pVec = new Vector4(meshVertex.x * scale, meshVertex.y * scale, meshVertex.z * scale, 1.0f);
							// The inverse bind matrix moves the scaled vertex into joint-local
							// space, which is what the weight lines store.
							Vector4 v = Vector4.Transform(pVec, bone.invBind);
							boneWeight.x = v.X;
							boneWeight.y = v.Y;
							boneWeight.z = v.Z;
							boneWeights.Add(boneWeight);
						}
					}

					stream.WriteLine("   vert {0} ( {1} {2} ) {3} {4}", i, meshVertex.tu[0], meshVertex.tv[0], weightIndex, boneWeights.Count - weightIndex);
				}
				stream.WriteLine();

				// Trailing indices that do not complete a triangle are dropped.
				int numTriangles = meshRenderPass.indices.Count / 3;

				// write triangles
				stream.WriteLine("   numtris {0}", numTriangles);
				for (int i = 0; i < numTriangles; ++i)
				{
					int i0 = meshRenderPass.indices[(i * 3) + 0];
					int i1 = meshRenderPass.indices[(i * 3) + 1];
					int i2 = meshRenderPass.indices[(i * 3) + 2];

					// The second and third indices are swapped, reversing the winding order.
					stream.WriteLine("   tri {0} {1} {2} {3}", i, i0, i2, i1);
				}
				stream.WriteLine();

				stream.WriteLine("   numweights {0}", boneWeights.Count);
				foreach (BoneWeight md5Weight in boneWeights)
				{
					stream.WriteLine("   weight {0} {1} {2} ( {3} {4} {5} )", md5Weight.id, md5Weight.bone.id, md5Weight.weight, md5Weight.x, md5Weight.y, md5Weight.z);
				}
				stream.WriteLine("}");
				stream.WriteLine();
			}

			stream.Close();
		}

		/// <summary>
		/// A joint under construction: world-space endpoints, the source bone at each end (boneEnd
		/// is null for added end joints), and its bind transform and inverse.
		/// </summary>
		private class Bone
		{
			public int id;
			public Bone parent;
			public Vector3 start;
			public Vector3 end;
			public MeshBone boneStart;
			public MeshBone boneEnd;
			public Matrix bind;
			public Matrix invBind;
			public Quaternion quaternion;
			public List<Bone> children = new List<Bone>();
		}

		/// <summary>
		/// One weight line: owning joint, influence and the vertex position in that joint's local
		/// space.
		/// </summary>
		private class BoneWeight
		{
			public int id;
			public Bone bone;
			public float weight;
			public float x;
			public float y;
			public float z;
		}

		/// <summary>
		/// Rotates about Y by the pitch and about Z by the yaw, then translates to the start; the
		/// length from ConvertToSpherical is ignored, so no roll is applied.
		/// </summary>
		private static Matrix CalcBoneMatrix(Bone bone)
		{
			Vector3 up = ConvertToSpherical(bone.end, bone.start);
			Matrix rotY = Matrix.RotationY(up.Y);
			Matrix rotZ = Matrix.RotationZ(up.X);

			Matrix rotation = rotY * rotZ;
			Matrix translate = Matrix.Translation(bone.start);

			return rotation * translate;
		}

		private static Matrix InvertMatrix(Matrix m)
		{
			m.Invert();
			return m;
		}

		/// <summary>
		/// Keeps x, y, z with signs chosen so that rebuilding w from unit length gives a
		/// non-negative w.
		/// </summary>
		private static Quaternion CalcQuaternion(Matrix m)
		{
			Quaternion q = Quaternion.RotationMatrix(m);
			float x = q.X;
			float y = q.Y;
			float z = q.Z;
			if (q.W > 0.0f)
			{
				x = -q.X;
				y = -q.Y;
				z = -q.Z;
			}
			float w = (float)Math.Sqrt(1.0f - (x * x) - (y * y) - (z * z));
			return new Quaternion(x, y, z, w);
		}

		/// <summary>
		/// Returns (yaw, pitch, distance) of point relative to origin; e.g. offset (0,1,0) gives
		/// yaw π/2, pitch 0, distance 1, and (0,-1,0) gives yaw 3π/2.
		/// </summary>
		private static Vector3 ConvertToSpherical(Vector3 point, Vector3 origin)
		{
			double xv = (point.X - origin.X);
			double yv = (point.Y - origin.Y);
			double zv = (point.Z - origin.Z);

			double xy = (xv * xv) + (yv * yv);
			double xy_sqrt = Math.Sqrt(xy);

			double yaw;
			if (xy_sqrt != 0)
			{
				yaw = Math.Acos(xv / xy_sqrt);
				if (yv < 0)
				{
					yaw = (Math.PI * 2) - yaw;
				}
			}
			else
			{
				// A point straight above or below the origin has no direction in the XY plane, so
				// yaw falls back to 0.
				yaw = 0;
			}

			double xyz_sqrt = Math.Sqrt(xy + (zv * zv));

			double pitch;
			if (xyz_sqrt != 0)
			{
				pitch = Math.Acos(zv / xyz_sqrt);
			}
			else
			{
				pitch = 0;
			}

			// +Z gives -π/2 and -Z gives +π/2; coincident points also end at -π/2.
			pitch -= (Math.PI / 2); // convert pitch back to -90..+90

			return new Vector3((float)yaw, (float)pitch, (float)xyz_sqrt);
		}
	}
}
