/*
 * Lays out two tile grids as a diamond under root. currentTile fills the currentSize area, and
 * nextTile fills only the cells that nextSize adds around it. The root is scaled down to fit
 * sizeContent's width, and both grids are centred on nextSize.
 */
using UnityEngine;

namespace Bellanor
{
    [ExecuteInEditMode]
    public class TilesDisplayControl : Control
    {
        public GameObject currentTile;
        public GameObject nextTile;

        public RectTransform root;
        public RectTransform sizeContent;

        public float tileHalfWidth;
        public float tileHalfHeight;

        public Vector2i currentSize { get; set; }
        public Vector2i nextSize { get; set; }

        protected override void Start()
        {
            base.Start();
        }

        public void SpawnTiles()
        {
            // A step in i moves right and down, and a step in j moves left and down, which gives
            // the diamond layout.
            Vector3 x = new Vector3(this.tileHalfWidth, -this.tileHalfHeight);
            Vector3 y = new Vector3(-this.tileHalfWidth, -this.tileHalfHeight);

            // Fix the next size for a bigger bug that should never happen
            if (nextSize.x < currentSize.x || nextSize.y < currentSize.y)
                nextSize = currentSize;

            int longestSide = this.nextSize.x + this.nextSize.y;
            // For example, nextSize 4x3 with tileHalfWidth 30 gives 7 * 32 = 224; a container 112
            // wide scales root to 0.5, and the scale never exceeds 1.
            float worldSize = (longestSide) * (tileHalfWidth + 2);

            float containerSize = sizeContent.rect.width;
            float scaleRatio = Mathf.Min(1, containerSize / worldSize);
            this.root.localScale = new Vector3(scaleRatio, scaleRatio, 1);

            // With nextSize 4x4 the offset is (2, 2), so cell (0, 0) lands at (0, 4 *
            // tileHalfHeight), the top of the diamond.
            Vector2 offset = nextSize / 2f;
            for (int i = 0; i < this.currentSize.x; i++)
            {
                for (int j = 0; j < this.currentSize.y; j++)
                {
                    GameObject go = UnityEngine.Object.Instantiate(this.currentTile);
                    go.transform.SetParent(this.root);
                    go.transform.localPosition = (x * (i - offset.x)) + (y * (j - offset.y));
                    // SetParent keeps world scale, so local scale is reset to one after parenting
                    // under the scaled root. Earlier tiles are not removed, so each call adds a
                    // new full set.
                    go.transform.localScale = Vector3.one;
                }
            }

            for (int i = 0; i < this.nextSize.x; i++)
            {
                // In columns the current grid already covers, rows start at currentSize.y; for
                // example, current 2x2 and next 3x3 add 1 + 1 + 3 = 5 tiles.
                for (int j = (i >= this.currentSize.x ? 0 : this.currentSize.y); j < this.nextSize.y; j++)
                {
                    GameObject go = UnityEngine.Object.Instantiate(this.nextTile);
                    go.transform.SetParent(this.root);
                    go.transform.localPosition = (x * (i - offset.x)) + (y * (j - offset.y));
                    go.transform.localScale = Vector3.one;
                }
            }
        }
    }
}
