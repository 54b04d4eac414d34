/*
 * Models a feedback form. FeedbackInfo says whether the form should show automatically and holds
 * its list of Questions; each question carries a mandatory flag, an id, a type string and
 * per-language metadata. All properties notify through RaiseAndSetIfChanged, which compares lists
 * by reference, so adding or removing items in place raises nothing.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using CaptivatePrime.Services.Api;
using ReactiveUI;

namespace CaptivatePrime.Model
{
    public class FeedbackInfo : PrimeJsonApiResponseBase
    {
        private bool _showAutomatically;
        private IList<Questions> _questions;

        [DataMember]
        public bool ShowAutomatically
        {
            get => _showAutomatically;
            set => this.RaiseAndSetIfChanged(ref _showAutomatically, value);
        }

        [DataMember]
        public IList<Questions> Questions
        {
            get => _questions;
            set => this.RaiseAndSetIfChanged(ref _questions, value);
        }
    }

    public class Questions : PrimeJsonApiResponseBase
    {
        private bool _mandatory;
        private string _questionId;
        private string _questionType;
        /// <summary>
        /// Each dictionary in this list maps string keys to string values, and no set of keys is
        /// fixed here, so readers must allow for missing ones.
        /// </summary>
        private List<Dictionary<string, string>> _localizedMetadata;

        [DataMember]
        public bool Mandatory
        {
            get => _mandatory;
            set => this.RaiseAndSetIfChanged(ref _mandatory, value);
        }

        [DataMember]
        public string QuestionId
        {
            get => _questionId;
            set => this.RaiseAndSetIfChanged(ref _questionId, value);
        }

        [DataMember]
        public string QuestionType
        {
            get => _questionType;
            set => this.RaiseAndSetIfChanged(ref _questionType, value);
        }

        [DataMember]
        public List<Dictionary<string, string>> LocalizedMetadata
        {
            get => _localizedMetadata;
            set => this.RaiseAndSetIfChanged(ref _localizedMetadata , value);
        }
    }
}
