using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dordatra.Engine;
using Dordatra.Model;

namespace Dordatra;

public partial class MainWindow
{
    /// <summary>Reads the cluster's tree again from its vCenter and offers
    /// the first of its units that is still to be run.</summary>
    async Task<LookupResult> LookupAgain(Window? dialog, bool trust,
        CancellationToken cancel)
    {
        SignIn? signIn = null;
        // A sign-in is asked for only when no stored lookup credential is set; an existing scope
        // sign-in is reused before prompting.
        if (settings.LookupCredential.Length == 0)
        {
            signIn = scopeSignIn ?? LookupSignIn(dialog, vc, "vc",
                $"vCenter account for {vc}", "");
            if (signIn is null)
            {
                return LookupResult.Fail("No sign-in was given.");
            }
        }
        var result = await Lookup.Run(LookupEngine, "tree",
            vc, signIn, trust, settings.LookupModules,
            settings.LookupCredential, cancel,
            "", "");
        if (!result.Ok)
        {
            return result;
        }
        // Cluster and vCenter must both match, ignoring case; an empty datacenter matches any
        // datacenter.
        var rows = result.Rows.Where(x =>
            x.Cluster.Equals(was.Cluster, StringComparison.OrdinalIgnoreCase)
            && x.Server.Equals(was.VCenter, StringComparison.OrdinalIgnoreCase)
            && (was.Datacenter.Length == 0
                || x.Datacenter.Equals(was.Datacenter,
                    StringComparison.OrdinalIgnoreCase))).ToList();
        readRows = rows;
        var choices = AddClusters.FromTree(rows,
            (_, _, _) => false,
            g.Choices.Associate, g.Choices.Image).Item1;
        again = choices.FirstOrDefault()?.Unit;
        // At most one row is offered: the first unit still to run. When there is none, again is
        // null and the list is empty.
        var clusters = choices.Take(1)
            .Select(c => new LookupRow(c.Name, c.Detail, c.Unit.VCenter,
                "", "", "", "", "", 0, 0, 0, 0))
            .ToList();
        var notes = new List<string>(result.Notes);
        // No rows means the cluster is missing, while rows with no choices mean every host is on
        // its image. Both still return success with a note, so callers must read the notes.
        if (rows.Count == 0)
        {
            notes.Add($@"{was.Cluster} was not found in {vc}.");
        }
        else if (clusters.Count == 0)
        {
            notes.Add($"Every host of {was.Cluster} is already on its image: " +
                      "there is nothing to run again.");
        }
        return new LookupResult(true, clusters, notes);
    }
}
