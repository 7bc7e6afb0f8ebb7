/*
 * Static debugging helpers: console logging through Unity's Debug, line drawing in the scene view,
 * and writing text to a log file. The static constructor opens one FileStream to that file, and
 * every later LogFile call writes through it.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace Assets.Scripts
{
  public static class ExtendedDebug
    {
        /// <summary>
        /// Opened by the static constructor, which runs on first use of any member of the class, so
        /// even a console-only call opens the file.
        /// </summary>
        static FileStream _file;

        static ExtendedDebug()
        {
            // OpenWrite positions an existing file at 0 without truncating it. New text therefore
            // overwrites earlier content from the start, and any older bytes past the new end
            // remain.
            if (!File.Exists("FarmManager_log.txt"))
                _file = File.Create("FarmManager_log.txt");
            else
                _file = File.OpenWrite("FarmManager_log.txt");
        }

        public static void VerticalLine(Color color, Vector3 position, float heightUp, float? heightDown)
        {
            // A null heightDown starts the line at position; with heightUp 2 and heightDown 1, the
            // line runs from y-1 to y+2.
            Debug.DrawLine(position + Vector3.down * (heightDown.HasValue ? heightDown.Value : 0), position + Vector3.up * heightUp, color);
        }

        public static void LogFormat(string msg, params object[] p)
        {
            Log(string.Format(msg, p));
        }

        public static void Log(string message)
        {
           Debug.Log(message);
        }

        public static void LogFile(string message)
        {
            // The true flag only affects GetPreamble, and GetBytes adds no byte order mark, so
            // each entry is the message in UTF-8 plus the platform newline.
            byte[] bytes = new UTF8Encoding(true).GetBytes(message + System.Environment.NewLine);
            _file.Write(bytes, 0, bytes.Length);
            // Each entry is followed by a single zero byte.
            byte[] b = new byte[1];
            _file.Write(b, 0, b.Length);
        }

        public static void LogError(string message)
        {
            Debug.LogError(message);
        }


        public static void DrawBounds(Bounds bounds, Color color)
        {
            // Draws six of the box's twelve edges: the three that meet at min and the three that
            // meet at max.
            Debug.DrawLine(bounds.min, bounds.min + Vector3.Scale(bounds.size, Vector3.right), color);
            Debug.DrawLine(bounds.min, bounds.min + Vector3.Scale(bounds.size, Vector3.up), color);
            Debug.DrawLine(bounds.min, bounds.min + Vector3.Scale(bounds.size, Vector3.forward), color);
            Debug.DrawLine(bounds.max, bounds.max - Vector3.Scale(bounds.size, Vector3.right), color);
            Debug.DrawLine(bounds.max, bounds.max - Vector3.Scale(bounds.size, Vector3.up), color);
            Debug.DrawLine(bounds.max, bounds.max - Vector3.Scale(bounds.size, Vector3.forward), color);
        }

        public static void DrawBounds(Bounds bounds, Color color, float duration)
        {
            // The same six edges, kept on screen for duration seconds.
            Debug.DrawLine(bounds.min, bounds.min + Vector3.Scale(bounds.size, Vector3.right), color, duration);
            Debug.DrawLine(bounds.min, bounds.min + Vector3.Scale(bounds.size, Vector3.up), color, duration);
            Debug.DrawLine(bounds.min, bounds.min + Vector3.Scale(bounds.size, Vector3.forward), color, duration);
            Debug.DrawLine(bounds.max, bounds.max - Vector3.Scale(bounds.size, Vector3.right), color, duration);
            Debug.DrawLine(bounds.max, bounds.max - Vector3.Scale(bounds.size, Vector3.up), color, duration);
            Debug.DrawLine(bounds.max, bounds.max - Vector3.Scale(bounds.size, Vector3.forward), color, duration);
        }

        /// <summary>
        /// Draws a vertical line marking a position
        /// </summary>
        /// <param name="position">Position to mark</param>
        /// <param name="duration">Duration that the line should be drawn</param>
        /// <param name="color">Color to draw the line with</param>
        /// <param name="size">The height of the line</param>
        public static void DrawPosition(Vector3 position, Color? color = default(Color?), float? duration = 600, float size = 5f)
        {
            // With no color given, a random hue at full saturation and value is picked on each
            // call.
            if (!color.HasValue)
            {
                color = Color.HSVToRGB(Random.value, 1, 1);
            }

            // Duration defaults to 600 seconds; passing null explicitly draws the line for a
            // single frame.
            if (duration.HasValue)
            {
                Debug.DrawLine(position, position + Vector3.up * size, color.Value, duration.Value);
            }
            else
            {
                Debug.DrawLine(position, position + Vector3.up * size, color.Value);
            }
        }
    }
}
