/*
 * Finds calibration originals and their revisions in one folder by filename. A name with no
 * underscore is an original, and its id is the text before its first period. A name whose text
 * before its first underscore equals that id is a revision, so ABC.bin pairs with ABC_2.bin. Only
 * originals with at least one revision are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using F5Utilities.Models;

namespace F5Utilities
{
    public static class GlfEnumeration
    {
        public static IEnumerable<ModifiedFileGroup> GetModifiedFileGroups(string baseFolder, string searchPattern = "*", System.IO.SearchOption searchOption = System.IO.SearchOption.TopDirectoryOnly) 
        {
            var physicalFilenames = System.IO.Directory.EnumerateFiles(baseFolder, searchPattern, searchOption);

            // Paths are split on backslash only; when there is none, the whole string is the short
            // name.
            var files = physicalFilenames.Select(f => new { f = f, slashIndex = f.LastIndexOf('\\') })
                .Select(a => new { pathInfo = a, shortName = a.slashIndex == -1 ? a.f : a.f.Substring(a.slashIndex + 1) })
                .Select(a => new { nameInfo = a, underscoreIndex = a.shortName.IndexOf('_') })
                .Select(a => new { FullPath = a.nameInfo.pathInfo.f, ShortName = a.nameInfo.shortName, UnderscoredAs = a.underscoreIndex == -1 ? null : a.nameInfo.shortName.Substring(0, a.underscoreIndex) });

            // The query is deferred, so the folder is listed again on each enumeration and again
            // for each original's revision lookup.
            var fileGroups = files.Where(fi => fi.UnderscoredAs == null)
                .Select(fi => new { fi = fi, id = fi.ShortName.IndexOf('.') == -1 ? fi.ShortName : fi.ShortName.Substring(0, fi.ShortName.IndexOf('.')) })
                .Select(a => new ModifiedFileGroup()
                {
                    Id = a.id,
                    Original = new LazyFile(a.fi.FullPath),
                    Revisions = files.Where(fig => a.id == fig.UnderscoredAs).Select(fig => new LazyFile(fig.FullPath)).ToArray()
                });

            fileGroups = fileGroups.Where(a => a.Revisions != null && a.Revisions.Length != 0);
            return fileGroups;
        }

        /// <summary>
        /// Applies the same id rule used for originals, so a path ending in ABC.v1.bin yields ABC.
        /// </summary>
        public static string ImprovisedCalibrationId(string filename)
        {
            var lastSlash = filename.LastIndexOf('\\');
            var shortName = lastSlash == -1 ? filename : filename.Substring(lastSlash + 1);
            var firstPeriod = shortName.IndexOf('.');
            var id = firstPeriod == -1 ? shortName : shortName.Substring(0, firstPeriod);
            return id;
        }
    }
}
