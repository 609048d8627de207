// Stand-in for the client control of the laser-marking software (a host program that is not on
// this machine). It holds one job read from a plain text file and answers from it; nothing is
// marked. Job file: one entity a line, "KIND NAME TEXT" with KIND text or barcode; the text is the
// rest of the line. Blank lines and lines starting with '#' are skipped.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace AxSkyMarkClientCtrlLib
{
    public class AxSkyMarkClientCtrl : Control, ISupportInitialize
    {
        const int ResultOk = 0;
        const int ResultFailed = 1;
        const int EntityAll = 0;
        const int EntityText = 1;
        const int EntityBarcode = 2;

        /// <summary>
        /// Marking time for each character of the marked entities.
        /// </summary>
        static readonly TimeSpan MarkTimePerChar = TimeSpan.FromMilliseconds(20);

        class Entity
        {
            public int Kind;
            public string Name;
            public string Text;
        }

        private List<Entity> entities = new List<Entity>();
        private DateTime markingUntil = DateTime.MinValue;
        private bool running = true;

        public AxHost.State OcxState { get; set; }

        /// <summary>
        /// Whether the laser-marking software shows its window (SmShowApp).
        /// </summary>
        public bool AppShown { get; private set; } = true;

        /// <summary>
        /// The text that the entity of this name would mark, or null.
        /// </summary>
        public string GetEntityText(string strName)
        {
            return Find(strName).Select(e => e.Text).FirstOrDefault();
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public int SmLoadJob(string fileName)
        {
            var loaded = new List<Entity>();
            try
            {
                foreach (string raw in File.ReadAllLines(fileName))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    string[] parts = line.Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                    int kind = parts[0] == "text" ? EntityText : parts[0] == "barcode" ? EntityBarcode : EntityAll;
                    if (kind == EntityAll || parts.Length < 2)
                    {
                        return ResultFailed;
                    }
                    loaded.Add(new Entity { Kind = kind, Name = parts[1], Text = parts.Length > 2 ? parts[2] : "" });
                }
            }
            catch (IOException)
            {
                return ResultFailed;
            }
            catch (UnauthorizedAccessException)
            {
                return ResultFailed;
            }
            entities = loaded;
            return ResultOk;
        }

        public int SmMarkEntityByName(string strName, bool bWaitForEnd)
        {
            var marked = Find(strName).ToList();
            if (marked.Count == 0)
            {
                return ResultFailed;
            }
            markingUntil = DateTime.Now + TimeSpan.FromTicks(MarkTimePerChar.Ticks * marked.Sum(e => e.Text.Length));
            return ResultOk;
        }

        public int SmIsMarking()
        {
            return DateTime.Now < markingUntil ? 1 : 0;
        }

        public int SmChangeTextByName(string strName, string strText)
        {
            Entity entity = entities.FirstOrDefault(e => e.Name == strName && e.Kind == EntityText);
            if (entity == null)
            {
                return ResultFailed;
            }
            entity.Text = strText;
            return ResultOk;
        }

        public int SmIsRunning()
        {
            return running ? 1 : 0;
        }

        public int SmShowApp(int nShow)
        {
            AppShown = nShow != 0;
            return ResultOk;
        }

        public int SmRotate(string strName, double dOrgX, double dOrgY, double dAngle, bool bAbs, bool bUpdateView)
        {
            return strName == "" || Find(strName).Any() ? ResultOk : ResultFailed;
        }

        public int SmGetCountEntity(int eEntityType)
        {
            return entities.Count(e => eEntityType == EntityAll || e.Kind == eEntityType);
        }

        public int SmShutDown()
        {
            running = false;
            return ResultOk;
        }

        public int SmThermal()
        {
            return ResultOk;
        }

        private IEnumerable<Entity> Find(string strName)
        {
            return entities.Where(e => strName == "" || e.Name == strName);
        }
    }
}
