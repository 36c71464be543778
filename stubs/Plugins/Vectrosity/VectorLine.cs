// Stand-in for Vectrosity's VectorLine (namespace Vectrosity): lines keep their points and
// active state; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public class VectorLine
    {
        private static Canvas _canvas;

        public List<Vector3> points3;
        public bool active = true;

        /// <summary>The canvas lines are drawn on, made on first use.</summary>
        public static Canvas canvas
        {
            get
            {
                if (_canvas == null)
                    _canvas = new GameObject("VectorCanvas").AddComponent<Canvas>();
                return _canvas;
            }
        }

        public static void SetCanvasCamera(Camera camera)
        {
            canvas.worldCamera = camera;
        }

        public static VectorLine SetLine(Color color, params Vector3[] points)
        {
            return new VectorLine { points3 = new List<Vector3>(points) };
        }

        /// <summary>Nothing is drawn headless.</summary>
        public void Draw()
        {
        }
    }
}
