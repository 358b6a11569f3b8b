// Native skin acceleration: a DAZSkinV2 skinned as VaM does it (StartThreads, SkinMesh, StopThreads) gets the vertices
// VaMLeanCore.Native computes; the stand-in's own SkinMeshPart leaves them unchanged. Expected values worked by hand.
using System;
using UnityEngine;
using Xunit;
using Order = Quaternion2Angles.RotationOrder;

namespace VaMLeanCore.Tests
{
    public class NativeSkinTests
    {
        private const float HalfPi = (float)(Math.PI / 2);

        // Turns 90 degrees about Z: x' = -y, y' = x.
        private static readonly Matrix4x4 TurnZ = new Matrix4x4 { m01 = -1f, m10 = 1f, m22 = 1f, m33 = 1f };

        [Fact]
        public void SkinsThroughTheNativeAccelerator()
        {
            using var vam = new VamFolder();
            string log = vam.Run(FullAndPartialWeights);
            Assert.Contains("Native skin acceleration active.", log);
            Assert.Contains("Prepared native skin context", log);
        }

        public static void FullAndPartialWeights()
        {
            // One bone turned 90 degrees about Z: change matrix TurnZ, angle a.z = pi/2.
            DAZSkinV2Node node = Node(Order.XYZ, Weight(0, 1, 1, 1), Weight(1, 0, 0, 0.5f));
            // Vertex 2 has no TriAx weight of its own, but being fully weighted it takes the whole
            // bone transform.
            node.fullyWeightedVertices = new[] { 2 };
            Vector3[] verts = Skin(new[] { node }, new[] { TurnZ }, new Vector3(0, 0, HalfPi), Matrix4x4.identity,
                Matrix4x4.identity, 0.0015f, false, new Vector3(1, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 0));
            // Weights 1 on all axes, and a fully weighted vertex: TurnZ * (1,0,0) = (0,1,0).
            Near(verts[0], 0, 1, 0);
            Near(verts[2], 0, 1, 0);
            // z weight 0.5: turned by pi/2 * 0.5 = 45 degrees: (cos 45, sin 45, 0).
            Near(verts[1], 0.70710678f, 0.70710678f, 0);
        }

        [Fact]
        public void RotationOrderSetsWhichAxisTurnsFirst()
        {
            using var vam = new VamFolder();
            vam.Run(RotationOrders);
        }

        public static void RotationOrders()
        {
            // Two bones alike but for the order, each with one vertex (1,1,0) weighted 1 on x and z (not y), turned 90
            // degrees about X and Z; world to local moves by (0,-1,0), local to world back.
            Vector3[] verts = Skin(new[] { Node(Order.XYZ, Weight(0, 1, 0, 1)), Node(Order.ZYX, Weight(1, 1, 0, 1)) },
                new[] { Matrix4x4.identity, Matrix4x4.identity }, new Vector3(HalfPi, 0, HalfPi), Move(0, -1, 0),
                Move(0, 1, 0), 0.0015f, false, new Vector3(1, 1, 0), new Vector3(1, 1, 0));
            // In bone space (1,0,0). XYZ turns Z first: (0,1,0), then X: (0,0,1); back in the world: (0,1,1).
            Near(verts[0], 0, 1, 1);
            // ZYX turns X first: (1,0,0) stays, then Z: (0,1,0); back in the world: (0,2,0).
            Near(verts[1], 0, 2, 0);
        }

        [Fact]
        public void BulgesScaleAfterEachAxis()
        {
            using var vam = new VamFolder();
            vam.Run(Bulges);
        }

        public static void Bulges()
        {
            // bulgeScale 1, angles a = (0.5, -0.5, pi/2); the vertex (1,0,1) is weighted 1 on z only. Amounts are
            // factor * angle: Y negative: left -0.4 * -0.5 = 0.2, right -1 * -0.5 = 0.5 (weight bulge 0: not applied);
            // X positive: left 0.2 * 0.5 = 0.1, right 0.4 * 0.5 = 0.2 (times weight bulge 0.5 = 0.1).
            // yposleft and xnegleft are not in force (wrong sign of the angle).
            DAZSkinV2VertexWeights weight = Weight(0, 0, 0, 1);
            weight.xleftbulge = 1f;
            weight.xrightbulge = 0.5f;
            weight.yleftbulge = 1f;
            DAZSkinV2Node node = Node(Order.XYZ, weight);
            // yposleft and xnegleft are set to 1, so applying them on the wrong sign of the angle
            // would change the result.
            node.bulgeFactors = new DAZSkinV2BulgeFactors
            {
                ynegleft = -0.4f, ynegright = -1f, yposleft = 1f, xposleft = 0.2f, xposright = 0.4f, xnegleft = 1f
            };
            Vector3[] verts = Skin(new[] { node }, new[] { Matrix4x4.identity }, new Vector3(0.5f, -0.5f, HalfPi),
                Matrix4x4.identity, Matrix4x4.identity, 1f, false, new Vector3(1, 0, 1));
            // XYZ: Z turns (1,0,1) to (0,1,1); Y bulge scales x and z by 1.2: (0,1,1.2); X bulges scale y and z by 1.1
            // twice: (0, 1.21, 1.452).
            Near(verts[0], 0, 1.21f, 1.452f);
        }

        [Fact]
        public void GeneralWeightsAddEachBonesShare()
        {
            using var vam = new VamFolder();
            vam.Run(GeneralWeights);
        }

        public static void GeneralWeights()
        {
            // Vertex 0 (1,0,0): 0.5 to a bone moved by (0,0,2), 0.5 to one turned by TurnZ. Vertex 1 has only
            // TriAx weights, which general weighting does not use.
            DAZSkinV2Node moved = Node(Order.XYZ);
            moved.generalWeights = new[] { new DAZSkinV2GeneralVertexWeights { vertex = 0, weight = 0.5f } };
            DAZSkinV2Node turned = Node(Order.XYZ, Weight(1, 1, 1, 1));
            turned.generalWeights = new[] { new DAZSkinV2GeneralVertexWeights { vertex = 0, weight = 0.5f } };
            turned.fullyWeightedVertices = new[] { 1 };
            // In general mode the moved bone needs no TriAx weights; both bones have zero angles.
            Vector3[] verts = Skin(new[] { moved, turned }, new[] { Move(0, 0, 2), TurnZ }, new Vector3(),
                Matrix4x4.identity, Matrix4x4.identity, 0.0015f, true, new Vector3(1, 0, 0), new Vector3(1, 0, 0));
            // Skinning starts from the start vertices: (1,0,0) + 0.5 * (1,0,2) + 0.5 * (0,1,0) = (1.5, 0.5, 1).
            Near(verts[0], 1.5f, 0.5f, 1);
            // Vertex 1 is listed as fully weighted to the turned bone but stays at (1,0,0): in
            // general mode that list is not used either.
            Near(verts[1], 1, 0, 0);
        }

        // Skins the vertices once as VaM does; every bone gets the same angles and world/local matrices.
        private static Vector3[] Skin(DAZSkinV2Node[] nodes, Matrix4x4[] change, Vector3 angles, Matrix4x4 toLocal,
            Matrix4x4 toWorld, float bulgeScale, bool general, params Vector3[] verts)
        {
            // VaM's order is StartThreads, SkinMesh, StopThreads; SkinnedVerts is read only after
            // the threads are stopped.
            DAZSkinV2 skin = new DAZSkinV2 { nodes = nodes, bulgeScale = bulgeScale };
            // Each array has one entry per bone, built from change, so change must be as long as
            // nodes.
            skin.SetMesh(verts, change, Array.ConvertAll(change, m => toLocal), Array.ConvertAll(change, m => toWorld),
                Array.ConvertAll(change, m => angles), general);
            skin.StartThreads();
            skin.SkinMesh();
            skin.StopThreads();
            return skin.SkinnedVerts;
        }

        private static Matrix4x4 Move(float x, float y, float z)
        {
            Matrix4x4 move = Matrix4x4.identity;
            // A Unity translation lives in the last column: m03, m13, m23.
            move.m03 = x;
            move.m13 = y;
            move.m23 = z;
            return move;
        }

        private static DAZSkinV2Node Node(Order order, params DAZSkinV2VertexWeights[] weights)
        {
            return new DAZSkinV2Node { rotationOrder = order, weights = weights };
        }

        private static DAZSkinV2VertexWeights Weight(int vertex, float x, float y, float z)
        {
            return new DAZSkinV2VertexWeights { vertex = vertex, xweight = x, yweight = y, zweight = z };
        }

        private static void Near(Vector3 actual, float x, float y, float z)
        {
            // A tolerance of 1e-5 per axis, which 0.70710678 and 1.452 need.
            Assert.Equal(x, actual.x, 1e-5f);
            Assert.Equal(y, actual.y, 1e-5f);
            Assert.Equal(z, actual.z, 1e-5f);
        }
    }
}
