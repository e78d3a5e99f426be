using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SkyCiv
{
    // One row of SkyCiv's section library: the SolidWorks standard folders it serves and its four-part load_section path.
    public class SectionLibraryEntry
    {
        public string[] Standards { get; set; }
        public string Country { get; set; }
        public string Library { get; set; }
        public string ShapeGroup { get; set; }
        public string Designation { get; set; }
    }

    public static class SectionLibrary
    {
        public static string FilePath =>
            Path.Combine(Path.GetDirectoryName(typeof(SectionLibrary).Assembly.Location), "SkyCiv", "Sections", "section_library.csv");

        // Columns: standards ('|' separated folder names), country, library, shape group, designation; the first line is the header.
        public static List<SectionLibraryEntry> Load()
        {
            return File.ReadAllLines(FilePath)
                .Skip(1)
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .Select(line => line.Split(','))
                .Where(cells => cells.Length == 5)
                .Select(cells => new SectionLibraryEntry
                {
                    Standards = cells[0].Split('|').Select(s => s.Trim().ToLowerInvariant()).ToArray(),
                    Country = cells[1].Trim(),
                    Library = cells[2].Trim(),
                    ShapeGroup = cells[3].Trim(),
                    Designation = cells[4].Trim()
                })
                .ToList();
        }
    }
}
