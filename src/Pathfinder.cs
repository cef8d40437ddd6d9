/*
 * Finds grid paths with A*, where a caller-supplied predicate decides which cells are walkable.
 * Moves go eight ways, and diagonals cost about 1.41. Per-cell arrays are reused across calls
 * through a generation stamp instead of being cleared, and a list-backed binary min-heap orders
 * the open set. A search stops at the goal or after expanding budget cells, optionally returning a
 * partial path.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik
{
    public class Pathfinder
    {
        /// <summary>
        /// The first four offsets are straight moves and the last four are diagonals; Find treats
        /// any index from 4 up as diagonal.
        /// </summary>
        private static readonly int[] DX = new int[] { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] DY = new int[] { 0, 0, 1, -1, 1, -1, 1, -1 };
        private readonly int width;
        private readonly int depth;
        private readonly Func<int, int, bool> open;
        private readonly float[] g;
        private readonly int[] parent;
        /// <summary>
        /// A cell's g, parent and closed values count only when its stamp equals the current
        /// generation; Touch resets them on first contact.
        /// </summary>
        private readonly int[] stamp;
        private readonly bool[] closed;
        private int generation;

        public Pathfinder(int width, int depth, Func<int, int, bool> open)
        {
            this.width = width;
            this.depth = depth;
            this.open = open;
            g = new float[width * depth];
            parent = new int[width * depth];
            stamp = new int[width * depth];
            closed = new bool[width * depth];
        }

        /// <summary>
        /// a and b must lie inside the grid, as they are not bounds-checked; budget caps how many
        /// cells are expanded.
        /// </summary>
        public List<Vector2Int> Find(Vector2Int a, Vector2Int b, int budget, bool allowPartial = false)
        {
            generation++;
            List<(float priority, int index)> heap = new List<(float priority, int index)>();
            int start = a.x + a.y * width;
            int goal = b.x + b.y * width;
            Touch(start);
            g[start] = 0f;
            parent[start] = -1;
            Push(heap, (H(a, b), start));

            int steps = 0;
            int bestNode = start;
            float bestHeuristic = H(a, b);
            while(heap.Count > 0 && steps < budget)
            {
                int index = Pop(heap).index;
                // A cell can sit in the heap several times after its cost improves; stale copies
                // are skipped here without using budget.
                if(closed[index])
                {
                    continue;
                }

                closed[index] = true;
                steps++;
                if(index == goal)
                {
                    break;
                }

                int cx = index % width;
                int cy = index / width;
                float score = H(new Vector2Int(cx, cy), b);
                if(score < bestHeuristic)
                {
                    bestHeuristic = score;
                    bestNode = index;
                }

                for(int i = 0; i < 8; i++)
                {
                    int nx = cx + DX[i];
                    int ny = cy + DY[i];
                    if(nx < 0 || ny < 0 || nx >= width || ny >= depth || !open(nx, ny))
                    {
                        continue;
                    }

                    // Blocks corner cutting: stepping from (3,3) to (4,4) needs (4,3) and (3,4)
                    // open too.
                    if(i >= 4 && (!open(cx + DX[i], cy) || !open(cx, cy + DY[i])))
                    {
                        continue;
                    }

                    int next = nx + ny * width;
                    // Touch must come before reading closed, or values from an earlier search
                    // would leak in.
                    Touch(next);
                    if(closed[next])
                    {
                        continue;
                    }

                    float cost = g[index] + (i >= 4 ? 1.4142f : 1f);
                    if(cost < g[next])
                    {
                        g[next] = cost;
                        parent[next] = index;
                        Push(heap, (cost + H(new Vector2Int(nx, ny), b), next));
                    }
                }
            }

            List<Vector2Int> result = new List<Vector2Int>();
            // The stamp check makes sure closed[goal] belongs to this search; otherwise a partial
            // search falls back to the expanded cell nearest the goal.
            int target = (stamp[goal] == generation && closed[goal]) ? goal : (allowPartial ? bestNode : -1);
            // A partial result that never got past the start is reported as no path; when a equals
            // b, the one-cell path is kept.
            if(target < 0 || (target == start && target != goal))
            {
                return result;
            }

            int cursor = target;
            // The start's parent is -1, which ends the walk; cells are collected goal-first, then
            // reversed.
            while(cursor != -1)
            {
                result.Add(new Vector2Int(cursor % width, cursor / width));
                cursor = parent[cursor];
            }

            result.Reverse();
            return result;
        }

        private void Touch(int i)
        {
            if(stamp[i] == generation)
            {
                return;
            }

            stamp[i] = generation;
            g[i] = float.MaxValue;
            closed[i] = false;
            parent[i] = -1;
        }

        private static float H(Vector2Int a, Vector2Int b)
        {
            int dx = Mathf.Abs(a.x - b.x);
            int dy = Mathf.Abs(a.y - b.y);
            // Octile distance, matching the move costs: dx 3 and dy 1 give 3.4142, the same as two
            // straight moves and one diagonal.
            return Mathf.Max(dx, dy) + 0.4142f * Mathf.Min(dx, dy);
        }

        /// <summary>
        /// Sifts the new entry up until its parent's priority is no larger.
        /// </summary>
        private static void Push(List<(float priority, int index)> heap, (float priority, int index) item)
        {
            heap.Add(item);
            int i = heap.Count - 1;
            while(i > 0)
            {
                int parent = (i - 1) / 2;
                if(heap[parent].priority <= heap[i].priority)
                {
                    break;
                }

                (heap[parent], heap[i]) = (heap[i], heap[parent]);
                i = parent;
            }
        }

        private static (float priority, int index) Pop(List<(float priority, int index)> heap)
        {
            // Callers must ensure the heap is non-empty; the last entry replaces the root and
            // sifts down toward the smaller child.
            var top = heap[0];
            int last = heap.Count - 1;
            heap[0] = heap[last];
            heap.RemoveAt(last);
            int i = 0;
            while(true)
            {
                int left = i * 2 + 1;
                int right = left + 1;
                int pick = i;
                if(left < heap.Count && heap[left].priority < heap[pick].priority)
                {
                    pick = left;
                }

                if(right < heap.Count && heap[right].priority < heap[pick].priority)
                {
                    pick = right;
                }

                if(pick == i)
                {
                    break;
                }

                (heap[i], heap[pick]) = (heap[pick], heap[i]);
                i = pick;
            }

            return top;
        }
    }
}
