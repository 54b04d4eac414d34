/*
 * Marks a Model property that JsonApiConverter fills from the resource's relationship of the given
 * name, with the related resources that the document holds in "included".
 */
using System;

namespace CaptivatePrime.Services.Api
{
    [AttributeUsage(AttributeTargets.Property)]
    public class JsApiRelAttribute : Attribute
    {
        public string Name { get; }

        public JsApiRelAttribute(string name)
        {
            Name = name;
        }
    }
}
