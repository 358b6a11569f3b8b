/*
 * Plain value types with no behaviour. One holds twelve floats, one per axis, per positive or
 * negative direction, and per left or right side. One pairs a vertex index with a single float.
 * One pairs a vertex index with three per-axis floats and six per-axis left and right floats.
 */
using BepInEx;
using BepInEx.Configuration;
using System.IO.Compression;
using System.Reflection.Emit;
using System.Security.Cryptography;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;

namespace VaMMorphOptimizer
{
    internal struct NativeBulge
    {
        public float XPosLeft;
        public float XNegLeft;
        public float XPosRight;
        public float XNegRight;
        public float YPosLeft;
        public float YNegLeft;
        public float YPosRight;
        public float YNegRight;
        public float ZPosLeft;
        public float ZNegLeft;
        public float ZPosRight;
        public float ZNegRight;
    }

    internal struct NativeGeneralWeight
    {
        /// <summary>
        /// Vertex index paired with one scalar weight.
        /// </summary>
        public int Vertex;
        public float Weight;
    }

    internal struct NativeWeight
    {
        /// <summary>
        /// Vertex index, then a weight per axis, then a left and right value per axis.
        /// </summary>
        public int Vertex;
        public float XWeight;
        public float YWeight;
        public float ZWeight;
        public float XLeftBulge;
        public float XRightBulge;
        public float YLeftBulge;
        public float YRightBulge;
        public float ZLeftBulge;
        public float ZRightBulge;
    }    
}
