/*
 * Holds one submitted feedback result: an integer score, plus answers as a list of
 * string-to-string dictionaries, both notifying through RaiseAndSetIfChanged.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class L1Feedback : PrimeJsonApiResponseBase
    {
        private int _score;
        private List<Dictionary<string, string>> _answers;

        [DataMember]
        public int Score
        {
            get => _score;
            set => this.RaiseAndSetIfChanged(ref _score, value);
        }

        /// <summary>
        /// Assigning a new list raises a notification, but editing the list in place does not.
        /// </summary>
        [DataMember]
        public List<Dictionary<string, string>> Answers
        {
            get => _answers;
            set => this.RaiseAndSetIfChanged(ref _answers, value);
        }
    }
}
