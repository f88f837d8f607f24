/*
 * Shows a modal window that either assigns reinforcement to a member record or edits an existing
 * record's name and quantity, and returns the outcome in Result. The constructor builds the whole
 * layout in code. A selection handler keeps the name and count boxes in step with the chosen
 * record. The OK handler parses and validates the input and closes the dialog only on success. Any
 * error message appears in the feedback text, and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObtaVio.Core;

namespace ObtaVio.UI
{
    public sealed class MemberAssignmentDialog : Window
    {
        private readonly ComboBox members = new ComboBox { Margin = new Thickness(0,5,0,14) };
        private readonly TextBox name = new TextBox { Margin = new Thickness(0,5,0,14) };
        private readonly TextBox count = new TextBox { Margin = new Thickness(0,5,0,16) };
        private readonly List<MemberRecord> records;
        private readonly bool editing;
        /// <summary>
        /// This stays null until OK succeeds, so read it only after the dialog returns true.
        /// </summary>
        public MemberRecord Result { get; private set; } = null!;

        public MemberAssignmentDialog(IEnumerable<MemberRecord> source, string initialName, string? selectedId = null, bool editing = false, int initialQuantity = 1)
        {
            this.editing = editing;
            // The source is copied to a list once, so the combo box items and the initial lookup
            // by id use the same snapshot.
            records = source.ToList();
            Title = editing ? "ObtaVio — Edit member quantity" : "ObtaVio — Assign to member";
            Icon = Branding.Logo;
            Width = 560; SizeToContent = SizeToContent.Height; MaxHeight = SystemParameters.WorkArea.Height * .9; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            StackPanel root = new StackPanel { Margin = new Thickness(24) };
            Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(Branding.WithLogo(new TextBlock { Text = editing ? "Edit member" : "Assign reinforcement", FontSize = 23 }, 44));
            root.Children.Add(new TextBlock { Text = "One detail representing two identical beams: enter 2 members. For two separately detailed physical beams, create a separate member record for each, with quantity 1. Names alone never multiply reinforcement.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,16,0,16) });
            root.Children.Add(new TextBlock { Text = "Member record" });
            // In assign mode, a plain string sits at index 0 as the "new member" choice. Because
            // it is not a MemberRecord, choosing it leaves selected null and later generates a new
            // id.
            if (!editing) members.Items.Add("Create a new member");
            foreach (var record in records) members.Items.Add(record);
            // The display path is cleared in assign mode. The string placeholder has no
            // DisplayName property, so the items fall back to their default text.
            members.ItemTemplate = null; members.DisplayMemberPath = nameof(MemberRecord.DisplayName); if (!editing) members.DisplayMemberPath = "";
            root.Children.Add(members);
            root.Children.Add(new TextBlock { Text = "Member name / reference" });
            name.Text = initialName;
            root.Children.Add(name);
            root.Children.Add(new TextBlock { Text = "Number of identical physical members" });
            count.Text = initialQuantity.ToString(CultureInfo.InvariantCulture);
            root.Children.Add(count);
            TextBlock feedback = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,12) }; root.Children.Add(feedback);
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            Button cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(18,8,18,8) };
            Button ok = new Button { Content = editing ? "Update member" : "Assign selected reinforcement", IsDefault = true, Padding = new Thickness(18,8,18,8), Margin = new Thickness(10,0,0,0) };
            buttons.Children.Add(cancel); buttons.Children.Add(ok); root.Children.Add(buttons);
            // The handler is attached before the initial selection, so a preselected record
            // overwrites initialName and initialQuantity. Choosing the placeholder keeps whatever
            // text is already in the boxes. In assign mode, an existing record is read-only, and
            // only a new member can be typed in.
            members.SelectionChanged += (_, _) => { if (members.SelectedItem is MemberRecord selected) { name.Text = selected.Name; count.Text = selected.Quantity.ToString(CultureInfo.InvariantCulture); } name.IsReadOnly = count.IsReadOnly = members.SelectedItem is MemberRecord && !editing; };
            // If no record has selectedId (or selectedId is null), FirstOrDefault yields null and
            // nothing is selected.
            members.SelectedItem = records.FirstOrDefault(m => m.Id == selectedId);
            // With nothing selected, index 0 is chosen. That is the placeholder in assign mode, or
            // the first record in edit mode.
            if (members.SelectedIndex < 0 && members.Items.Count > 0) members.SelectedIndex = 0;
            ok.Click += (_, _) =>
            {
                try
                {
                    MemberRecord? selected = members.SelectedItem as MemberRecord;
                    if (editing && selected == null) throw new ArgumentException("Choose a member to edit.");
                    // Only plain integers in invariant format parse: "2.5" and "1,000" are
                    // rejected, while "-1" parses and is left to Validate.
                    if (!int.TryParse(count.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int quantity)) throw new ArgumentException("Enter a whole number of members.");
                    // An edited or reused record keeps its id; a new one gets a 32-character hex
                    // Guid with no hyphens. DialogResult is set only after Validate returns, so a
                    // thrown error keeps the dialog open.
                    Result = new MemberRecord { Id = selected?.Id ?? Guid.NewGuid().ToString("N"), Name = name.Text.Trim(), Quantity = quantity }; Result.Validate(); DialogResult = true;
                }
                catch (Exception ex) { feedback.Text = ex.Message; }
            };
        }
    }
}
