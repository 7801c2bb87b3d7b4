using System.Collections.Generic;

namespace brabelia.lib.Client
{
    /// <summary>
    /// The changes to the three shared tables since a version, as GetDatabaseChanges reads them.
    /// </summary>
    public class DatabaseChangeContainer
    {
        /// <summary>
        /// These stay null until GetDatabaseChanges parses a response; Synchronize reads them
        /// without a null check, only after a non-negative remote version.
        /// </summary>
        public DomainTableChangeContainer domain_table_changes;
        public BadwordTableChangeContainer badword_table_changes;
        public SuffixTableChangeContainer suffix_table_changes;
    }

    public class DomainTableChangeContainer
    {
        public List<DomainEntry> additions = new List<DomainEntry>();
        public List<DomainEntry> deletions = new List<DomainEntry>();
    }

    public class BadwordTableChangeContainer
    {
        public List<BadwordEntry> additions = new List<BadwordEntry>();
        public List<BadwordEntry> deletions = new List<BadwordEntry>();
        /// <summary>
        /// Only bad words carry updates, and an update can change just the score of a word already
        /// stored.
        /// </summary>
        public List<BadwordEntry> updates = new List<BadwordEntry>();
    }

    public class SuffixTableChangeContainer
    {
        public List<SuffixEntry> additions = new List<SuffixEntry>();
        public List<SuffixEntry> deletions = new List<SuffixEntry>();
    }

    public class DomainEntry
    {
        public string domain;
        public string suffix;
        public string first_letter;
        public int black_listed;
    }

    public class BadwordEntry
    {
        public string bad_word;
        public int score;
    }

    public class SuffixEntry
    {
        public string suffix;
    }
}
