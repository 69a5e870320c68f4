/*
 * Tests HousePostWebPage on one fixed HTML page. The page holds a login form and a posting form.
 * The tests cut a form out by its index, read its controls into fields, and then change selects,
 * radios, checkboxes and plain values, checking the resulting field values.
 */
using System.Collections.Generic;
using System.Linq;
using Openlab.Utils.Html;
using Xunit;

namespace HouseClient.Tests
{
    public class HousePostWebPageTests
    {
        /// <summary>
        /// The title input's value uses &amp;amp; and the textarea uses &amp;nbsp;, to check entity
        /// decoding. The file input and the input without a name do not appear in Fields.
        /// </summary>
        private const string Html = @"<html><body>
<form action='/login.php'><input name='pwuser' value='x'></form>
<form action='post.php?fid=708' method='post'><table>
<tr><th>标题</th><td><input type='text' name='title' value='t&amp;1'><input name='photo' type='file'><input value='no name'></td></tr>
<tr><th>房间</th><td><select name='room'><option value='11'>十一房</option><option value='1'>一房</option><option value='2' selected>二房</option></select></td></tr>
<tr><th>厅</th><td><select name='hall'><option>一厅</option><option>二厅</option></select></td></tr>
<tr><th>朝向</th><td><input type='radio' name='ori' value='1' checked>东 <input type='radio' name='ori' value='2'>南 <input type='radio' name='ori' value='3'>东南</td></tr>
<tr><th>配套</th><td><label><input type='checkbox' name='have' value='a' checked>电视</label><label><input type='checkbox' name='have' value='b'>空调</label><label><input type='checkbox' name='have' value='c'>冰箱</label></td></tr>
<tr><th>简介</th><td><textarea name='remark'>好&nbsp;房</textarea></td></tr>
</table></form></body></html>";

        private static HousePostWebPage PostingForm()
        {
            // The index is 1-based: 1 is the login form and 2 is the posting form.
            return HousePostWebPage.Create(HousePostWebPage.GetFormHtmlByIndex(Html, 2));
        }

        private static HtmlElement First(HousePostWebPage page, string label, string tag)
        {
            // Finds the first table row whose text contains the label and returns that row's first
            // element with the given tag.
            return page.Form.GetElementsByTagName("tr").First(tr => tr.Text.Contains(label)).GetElementsByTagName(tag)[0];
        }

        [Fact]
        public void ReadsTheIndexedFormAndEachControl()
        {
            Assert.Contains("pwuser", HousePostWebPage.GetFormHtmlByIndex(Html, 1));
            // With no third form, the result is an empty string rather than null.
            Assert.Equal(string.Empty, HousePostWebPage.GetFormHtmlByIndex(Html, 3));

            var page = PostingForm();
            Assert.Equal("post.php?fid=708", page.Form.GetAttributeString("action", string.Empty));
            Assert.Equal(new[] { "title", "room", "hall", "ori", "ori", "ori", "have", "have", "have", "remark" }, page.Fields.Select(f => f.FieldName));
            Assert.Equal("t&1", page.GetFieldByName("title").FieldValue);
            Assert.Equal("2", page.GetFieldByName("room").FieldValue);
            // No option is selected and the options have no value attribute, so the field takes
            // the first option's text.
            Assert.Equal("一厅", page.GetFieldByName("hall").FieldValue);
            Assert.Equal(new[] { true, false, false }, page.Fields.Where(f => f.FieldName == "ori").Select(f => f.Checked));
            // &nbsp; becomes the non-breaking space U+00A0, not a plain space.
            Assert.Equal("好\u00A0房", page.GetFieldByName("remark").FieldValue);
        }

        [Fact]
        public void SelectPrefersTheExactTextThenContainedTextThenTheFallbackIndex()
        {
            var page = PostingForm();
            var room = First(page, "房间", "select");
            // The exact text 一房 wins over 十一房, which also contains it.
            page.SetSelectByText(room, "一房", 2);
            Assert.Equal("1", page.GetFieldByName("room").FieldValue);
            // 十一 matches no option exactly, so the first option containing it is used.
            page.SetSelectByText(room, "十一", 2);
            Assert.Equal("11", page.GetFieldByName("room").FieldValue);
            // With no match at all, the fallback index picks the option by 0-based position: index
            // 1 is 一房, value "1".
            page.SetSelectByText(room, "五房", 1);
            Assert.Equal("1", page.GetFieldByName("room").FieldValue);
            // A fallback of -1, or no fallback, leaves the previous choice as it was.
            page.SetSelectByText(room, "五房", -1);
            page.SetSelectByText(room, "五房");
            Assert.Equal("1", page.GetFieldByName("room").FieldValue);
            page.SetSelectByValue(room, "2", 0);
            Assert.Equal("2", page.GetFieldByName("room").FieldValue);
            page.SetSelectByValue(room, "9", 0);
            // The value 9 is not found, so fallback index 0 selects the first option, value "11".
            Assert.Equal("11", page.GetFieldByName("room").FieldValue);
        }

        [Fact]
        public void RadioIsChosenByTheTextAfterIt()
        {
            var page = PostingForm();
            // Passing the first radio of the row names the group searched.
            var ori = First(page, "朝向", "input");
            // 南 selects the second radio, not the third, even though the text 东南 after the third
            // also contains 南.
            page.SelectRadioByNextText(ori, "南", 0);
            Assert.Equal("2", page.Fields.Single(f => f.FieldName == "ori" && f.Checked).FieldValue);
            page.SelectRadioByNextText(ori, "北", -1);
            page.SelectRadioByNextText(ori, "北");
            Assert.Equal("2", page.Fields.Single(f => f.FieldName == "ori" && f.Checked).FieldValue);
            // No radio is followed by 北, so fallback index 2 checks the third radio by 0-based
            // position.
            page.SelectRadioByNextText(ori, "北", 2);
            Assert.Equal("3", page.Fields.Single(f => f.FieldName == "ori" && f.Checked).FieldValue);
        }

        [Fact]
        public void CheckboxGroupIsClearedOnlyWhenAsked()
        {
            var page = PostingForm();
            var have = First(page, "配套", "input");
            // With false, the checkbox already checked (a) stays checked and 冰箱 (c) is added.
            page.SelectedCheckboxByNextText(have, new List<string> { "冰箱" }, false);
            Assert.Equal(new[] { "a", "c" }, page.Fields.Where(f => f.FieldName == "have" && f.Checked).Select(f => f.FieldValue));
            // With the default, the group is cleared first. 洗衣机 matches no box and is skipped, so
            // only b remains.
            page.SelectedCheckboxByNextText(have, new List<string> { "空调", "洗衣机" });
            Assert.Equal(new[] { "b" }, page.Fields.Where(f => f.FieldName == "have" && f.Checked).Select(f => f.FieldValue));
        }

        [Fact]
        public void SetValueChangesTheFieldOrAddsOne()
        {
            var page = PostingForm();
            page.SetValue("title", "新");
            // SetValue on a name the form lacks adds a new field.
            page.SetValue("_hexie", "abc");
            Assert.Equal("新", page.GetFieldByName("title").FieldValue);
            Assert.Equal("abc", page.GetFieldByName("_hexie").FieldValue);
            // Remove drops all three ori fields, so no field of that name is found.
            page.Remove("ori");
            Assert.Null(page.GetFieldByName("ori"));
        }
    }
}
