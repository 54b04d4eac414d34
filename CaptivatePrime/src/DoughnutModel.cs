/*
 * Describes one slice of a doughnut chart: a name, a value kept as a string, a Xamarin.Forms fill
 * colour and image, and a focus flag. The constructor sets all five, and each later change raises
 * PropertyChanged through ReactiveUI.
 */
using Xamarin.Forms;
using System.Runtime.Serialization;
using ReactiveUI;
namespace CaptivatePrime
{
    public class DoughnutModel : ReactiveObject
    {
        #region Fields
        private string _name;
        private string _value;
        private Color _fillColor;
        private ImageSource _fill;
        private bool _isFocused;
        #endregion

        #region Properties

        [DataMember]
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _name, value);
            }
        }
        [DataMember]
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _value, value);
            }
        }
        [DataMember]
        public Color FillColor
        {
            get
            {
                return this._fillColor;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref this._fillColor, value);
            }
        }
        [DataMember]
        public ImageSource Fill
        {
            get
            {
                return _fill;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _fill, value);
            }
        }

        /// <summary>
        /// This is the only property without a DataMember attribute, and its constructor argument
        /// is the only one with a default, false.
        /// </summary>
        public bool IsFocused
        {
            get
            {
                return _isFocused;
            }
            set
            {
                this.RaiseAndSetIfChanged(ref _isFocused, value);
            }
        }

        #endregion

        /// <summary>
        /// The parameters share the fields' names, so inside this body a bare _name means the
        /// parameter, not the field. Values are therefore stored through the properties, which
        /// raise PropertyChanged for each value that differs from the field's default.
        /// </summary>
        public DoughnutModel(string _name,string _value,Color _fillColor, ImageSource _fill,bool _isfocused = false)
        {
            Name = _name;
            Value = _value;
            Fill = _fill;
            FillColor = _fillColor;
            IsFocused = _isfocused;
        }
    }
}
