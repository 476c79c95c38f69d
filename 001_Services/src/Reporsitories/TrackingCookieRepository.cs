/*
 * Tracking cookie definitions, kept in the SQLite database installed next to the binaries
 * (FennoLin.CD.db): one TrackingCookies row per tracker host with the name shown for it. A cookie
 * host is looked up as it is and through each parent domain down to two labels, and the most
 * specific stored host wins. Hosts the tracking-cookie policy protects, and hosts or names on the
 * user's cookie exclusion list, never get a definition, so such cookies are never cleaned. The
 * version is read and set through RepositoryBase, as the definition update does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Definitions;
using Services.Interfaces;
using Services.Models.TrackingCookies;
using Services.Reporsitories.Interfaces;

namespace Services.Reporsitories
{
    public class TrackingCookieRepository : RepositoryBase, Interfaces.ITrackingCookieRepository
    {
        /// <summary>
        /// {0} takes one parameter name per candidate host. Longer hosts are more specific, so
        /// live.doubleclick.net wins over doubleclick.net.
        /// </summary>
        private static readonly string GET_BY_HOSTS_QUERY = "SELECT [Host], [Name] FROM [TrackingCookies] WHERE lower([Host]) IN ({0}) ORDER BY length([Host]) DESC LIMIT 1";

        /// <summary>
        /// Read on every lookup, so changes the user makes to the list apply at once.
        /// </summary>
        private readonly ICookieExclusionListService _cookieExclusionListService;
        private readonly ILog _logger;

        public TrackingCookieRepository(ILog logger, ICookieExclusionListService cookieExclusionListService)
            : base(logger)
        {
            _logger = logger;
            _cookieExclusionListService = cookieExclusionListService;
        }

        /// <summary>
        /// Whether the definitions database file exists.
        /// </summary>
        public bool IsRepositoryAvailable
        {
            get
            {
                return File.Exists(DbPath);
            }
        }

        public override string GetDatabaseFileName()
        {
            return "FennoLin.CD.db";
        }

        /// <summary>
        /// The definition for a cookie host as browsers store it (".ads.example.com" and
        /// "ads.example.com" are the same host), or null when the host is unknown, protected or
        /// excluded by the user, or the database is missing or cannot be read. A missing file is
        /// not opened, since opening would create it and make the repository look available.
        /// </summary>
        public TrackingCookieDefinition GetByHost(string host)
        {
            string normalizedHost = NormalizeHost(host);
            if (normalizedHost == "" || !IsRepositoryAvailable || TrackingCookiePolicy.IsProtected(normalizedHost) || IsExcluded(normalizedHost))
            {
                return null;
            }

            List<string> candidates = CandidateHosts(normalizedHost);
            var parameters = new Dictionary<string, object>();
            for (int i = 0; i < candidates.Count; i++)
            {
                parameters.Add("@Host" + i.ToString(), candidates[i]);
            }

            TrackingCookieDefinition definition = null;

            ExecuteReaderQuery(string.Format(GET_BY_HOSTS_QUERY, string.Join(", ", parameters.Keys)), (reader) =>
            {
                if (reader == null)
                {
                    definition = null;
                    return;
                }

                if (reader.Read())
                {
                    definition = new TrackingCookieDefinition(reader["Host"].ToString(), reader["Name"].ToString());
                }
            }, parameters);

            if (definition != null && IsExcluded(definition.Name))
            {
                return null;
            }

            return definition;
        }

        /// <summary>
        /// The host and each parent domain down to two labels, each also with a leading dot:
        /// a.b.example.com gives a.b.example.com, b.example.com and example.com.
        /// </summary>
        private static List<string> CandidateHosts(string host)
        {
            var candidates = new List<string>();
            string current = host;

            while (true)
            {
                candidates.Add(current);
                candidates.Add("." + current);

                int dot = current.IndexOf('.');
                if (dot < 0 || current.IndexOf('.', dot + 1) < 0)
                {
                    break;
                }
                current = current.Substring(dot + 1);
            }

            return candidates;
        }

        /// <summary>
        /// True when an entry of the exclusion list equals the host or name, or is a parent
        /// domain of it (example.com excludes ads.example.com).
        /// </summary>
        private bool IsExcluded(string hostOrName)
        {
            try
            {
                if (_cookieExclusionListService == null || _cookieExclusionListService.ExcludedCookies == null || string.IsNullOrEmpty(hostOrName))
                {
                    return false;
                }

                string value = NormalizeHost(hostOrName);
                return _cookieExclusionListService.ExcludedCookies.ToList()
                    .Select(NormalizeHost)
                    .Any(e => e != "" && (value == e || value.EndsWith("." + e, StringComparison.Ordinal)));
            }
            catch (Exception ex)
            {
                _logger?.Error("[TrackingCookieRepository] exclusion list could not be read", ex);
                return false;
            }
        }

        /// <summary>
        /// Lowercase, trimmed, without leading or trailing dots.
        /// </summary>
        private static string NormalizeHost(string host)
        {
            return (host ?? "").Trim().ToLowerInvariant().Trim('.');
        }
    }
}
