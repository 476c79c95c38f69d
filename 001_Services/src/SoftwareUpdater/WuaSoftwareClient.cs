/*
 * Queries the local Windows Update Agent through late-bound COM and turns each search hit into a
 * WindowsUpdateItem. Search creates an update session, sets its client identifier, runs one online
 * search with Criteria and walks the result collection by index. Every property is read inside its
 * own try block, so a field that cannot be read keeps its default and the rest of that update is
 * still captured.
 */
using System;
using System.Collections.Generic;

namespace Services.SoftwareUpdater
{
    public sealed class WuaSoftwareClient : IWindowsUpdateSearch
    {
        /// <summary>
        /// Windows Update Agent search syntax: every condition joined by "and" must hold, and
        /// Type='Software' leaves driver updates out.
        /// </summary>
        public const string Criteria = "IsInstalled=0 and IsHidden=0 and Type='Software'";

        public List<WindowsUpdateItem> Search()
        {
            var updates = new List<WindowsUpdateItem>();
            // The true argument makes a missing ProgID throw here. Because session is dynamic,
            // every later member call on it is bound at runtime.
            dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true));
            // Setting the client identifier is best effort: a failure is swallowed so the search
            // still runs.
            try
            {
                //see: http://msdn.microsoft.com/en-us/library/windows/desktop/aa386099.aspx for options
                session.ClientApplicationID = "SpyZooka";
            }
            catch(Exception ex)
            {
            }

            var searcher = session.CreateUpdateSearcher();
            // Online makes the searcher go to the update service rather than rely only on locally
            // cached data.
            searcher.Online = true;

            // Search blocks until it finishes, and a failure here is not caught, so the caller
            // gets the exception instead of a partial list.
            var searchResult = searcher.Search(Criteria);
            // The count is read once before looping, and the collection is zero-based through
            // Item(i).
            for (int count = searchResult.Updates.Count, i = 0; i < count; i++)
            {
                var updateReceived = searchResult.Updates.Item(i);
                var foundUpdate = new WindowsUpdateItem();
                try
                {
                    foundUpdate.UpdateId = (string)updateReceived.Identity.UpdateID;
                }
                catch (Exception ex)
                {
                    //noop, trap this so we can get what we can
                }
                try
                {
                    foundUpdate.Title = (string)updateReceived.Title;
                }
                catch (Exception ex)
                {
                    //noop, trap this so we can get what we can
                }
                try
                {
                    foundUpdate.MsrcSeverity = (string)updateReceived.MsrcSeverity;
                }
                catch (Exception ex)
                {
                    //noop, trap this so we can get what we can
                }
                try
                {
                    // A null or missing value cast to int, bool or DateTime throws, so the catch
                    // leaves the field at its default.
                    foundUpdate.Type = (int)updateReceived.Type;
                }
                catch (Exception ex)
                {
                    //noop, trap this so we can get what we can
                }
                try
                {
                    foundUpdate.BrowseOnly = (bool)updateReceived.BrowseOnly;
                }
                catch (Exception ex)
                {
                    //noop, trap this so we can get what we can
                }
                try
                {
                    foundUpdate.IsDownloaded = (bool)updateReceived.IsDownloaded;
                }
                catch (Exception ex)
                {
                    //noop, trap this so we can get what we can
                }
                try
                {
                    foundUpdate.RebootRequired = (bool)updateReceived.RebootRequired;
                }
                catch (Exception ex)
                {
                    //noop, trap this so we can get what we can
                }
                try
                {
                    foundUpdate.Released = (DateTime)updateReceived.LastDeploymentChangeTime;
                }
                catch (Exception ex)
                {
                    //noop, trap this so we can get what we can
                }
                try
                {
                    // If reading one entry fails, entries already added stay and the remaining
                    // ones are skipped.
                    var updateKbs = updateReceived.KBArticleIDs;
                    for (var j = 0; j < (int)updateKbs.Count; j++)
                    {
                        foundUpdate.KbIds.Add((string)updateKbs.Item(j));
                    }
                }
                catch (Exception ex)
                {
                    //noop, trap this so we can get what we can
                }
                try
                {
                    var categories = updateReceived.Categories;
                    for (var j = 0; j < (int)categories.Count; j++)
                    {
                        foundUpdate.CategoryIds.Add((string)categories.Item(j).CategoryID);
                    }
                }
                catch (Exception ex)
                {
                    //noop, trap this so we can get what we can
                }
                // Every update is added even when all reads failed, so the list always holds one
                // entry per search result.
                updates.Add(foundUpdate);
            }
            return updates;
        }
    }
}
