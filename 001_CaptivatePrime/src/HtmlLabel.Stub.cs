/*
 * Left out of the build: an empty repeat of HtmlLabel, cut from the last GlobalDataTemplates
 * piece. The built HtmlLabel is the full one in CaptivateApplication.RenderHtml.cs.
 */
using Xamarin.Forms;

namespace CaptivatePrime
{
    public class HtmlLabel : Label
    {

    }
}
