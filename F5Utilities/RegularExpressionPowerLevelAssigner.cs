/*
 * Orders calibration files into power-level slots. Each file's short name is tested against regex
 * patterns that map to zero-based slot numbers. The result is an array where each position is a
 * slot, and empty placeholder files fill any gaps. The pattern table comes either from the
 * constructor or from the application config through LoadAssignments, and one of these must run
 * before AssignPowerLevels, which reads MasterList directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using F5Utilities.Models;
using System.Configuration;

namespace F5Utilities
{
    public class RegularExpressionPowerLevelAssigner : F5Utilities.Interfaces.IPowerLevelAssigner
    {
        protected IDictionary<string, int> MasterList;

        public RegularExpressionPowerLevelAssigner()
        {
        }

        public RegularExpressionPowerLevelAssigner(IDictionary<string, int> assignments)
        {
            this.MasterList = assignments;
        }

        public virtual LazyFile[] AssignPowerLevels(LazyFile[] modNames)
        {
            var returnMe = new List<LazyFile>();

            //find all files that match patterns, get their patterns index
            var assignments = modNames.SelectMany(mod => this.MasterList, (mod, listItem) => new { mod = mod, listItem = listItem })
                .Where(a => Regex.IsMatch(a.mod.ShortName, a.listItem.Key))
                .Select(a => new { name = a.mod, index = a.listItem.Value })
                .OrderBy(item => item.index).ToArray();

            // If any file matches no pattern, the whole assignment fails and the message lists
            // every unmatched short name; a file that matches several patterns appears once for
            // each match.
            var unmatchedFiles = modNames.Except(assignments.Select(a => a.name));
            if (unmatchedFiles.Any())
            {
                throw new InvalidOperationException("No rules were found for assigning power levels to these files: " + String.Join(", ", unmatchedFiles.Select(u => u.ShortName)));
            }

            var max = assignments.Max(item => item.index);

            var i = 0;
            foreach (var a in assignments)
            {
                // Placeholders pad the output up to this file's slot, so indices 0 and 2 give
                // [first, empty, second]; files that share an index are appended one after
                // another.
                while (i < a.index)
                {
                    returnMe.Add(this.EmptyLazyFile());
                    i++;
                }
                returnMe.Add(a.name);
                i++;
            }

            return returnMe.ToArray();
        }

        public virtual bool LoadAssignments(string[] hint)
        {
            var appConfig = (PowerLevelAssignmentsSection)ConfigurationManager.GetSection("powerLevelAssignments");
            var assignmentGroup = appConfig.Groups.Where(grp => hint.Contains(grp.Name)).FirstOrDefault();
            // Config levels are one-based, so Level 3 becomes slot 2; when no group name appears
            // in hint, MasterList keeps its previous value and false is returned.
            if (assignmentGroup != null)
                this.MasterList = assignmentGroup.Levels.ToDictionary(lvl => lvl.Pattern, lvl => lvl.Level - 1);

            return assignmentGroup != null;
        }

        protected LazyFile EmptyLazyFile()
        {
            return new LazyFile(() => new byte[0]);
        }
    }
}
