using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Tao.CustomControl
{
    public class TokenTextBox : RichTextBox
    {
        /// <summary>
        /// Tokens are a fixed set of bracketed names, plus one or more '#' in brackets such as
        /// "[###]". Any other bracketed text stays plain text and never becomes a chip.
        /// </summary>
        static readonly Regex TokenPattern = new Regex(
            @"\[(?:#+|name|ext|mdt|odt|exif_(?:mnd|art|dt|ex|fn|iso))\]", RegexOptions.Compiled);
        /// <summary>
        /// The remove "×" of each chip carries this tag. FindRemovedChip looks for it to tell a
        /// removal click from a click elsewhere on the chip.
        /// </summary>
        const string RemoveTag = "TokenTextBox.Remove";
        static readonly bool ClaudeTheme = EasyScreenRecorder.Models.ThemeManager.Current == EasyScreenRecorder.Models.ThemeManager.Claude;
        /// <summary>
        /// The brushes are frozen because they are static and shared by every chip in every
        /// instance.
        /// </summary>
        static readonly Brush ChipBackground = Freeze(new SolidColorBrush(ClaudeTheme ? Color.FromRgb(0xEB, 0xE8, 0xDE) : Color.FromRgb(0xEC, 0xEC, 0xEC)));
        static readonly Brush ChipBorder = Freeze(new SolidColorBrush(ClaudeTheme ? Color.FromRgb(0xCF, 0xCB, 0xBF) : Color.FromRgb(0xCD, 0xCD, 0xCD)));
        static readonly Brush ChipForeground = Freeze(new SolidColorBrush(ClaudeTheme ? Color.FromRgb(0x14, 0x14, 0x13) : Color.FromRgb(0x0D, 0x0D, 0x0D)));
        static readonly FontFamily ChipFontFamily = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial");
        const double ChipFontSize = 12;

        bool _syncing;

        public static readonly DependencyProperty TextProperty;
        public static readonly DependencyProperty TextAlignmentProperty;
        public static readonly DependencyProperty TextDecorationsProperty;
        public static readonly DependencyProperty TextWrappingProperty;

        static TokenTextBox()
        {
            // Text is the plain template with tokens written out, such as "a[name].[ext]". It
            // updates the source on every change, not on lost focus.
            TextProperty = DependencyProperty.Register(
                "Text", typeof(string), typeof(TokenTextBox),
                new FrameworkPropertyMetadata(String.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextPropertyChanged)
                    { DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });

            TextAlignmentProperty = DependencyProperty.Register(
                "TextAlignment", typeof(TextAlignment), typeof(TokenTextBox),
                new FrameworkPropertyMetadata(TextAlignment.Left, OnParagraphStyleChanged));

            TextDecorationsProperty = DependencyProperty.Register(
                "TextDecorations", typeof(TextDecorationCollection), typeof(TokenTextBox),
                new FrameworkPropertyMetadata(null, OnParagraphStyleChanged));

            TextWrappingProperty = DependencyProperty.Register(
                "TextWrapping", typeof(TextWrapping), typeof(TokenTextBox),
                new FrameworkPropertyMetadata(TextWrapping.NoWrap,
                    (d, e) => ((TokenTextBox)d).ApplyWrapping()));

            // Rich formatting commands are swallowed and report CanExecute false, so neither key
            // gestures nor toolbars can add formatting that Serialize would drop.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TokenTextBox), new FrameworkPropertyMetadata(typeof(TokenTextBox)));

            foreach (var command in new[] {
                EditingCommands.ToggleBold, EditingCommands.ToggleItalic, EditingCommands.ToggleUnderline,
                EditingCommands.ToggleSubscript, EditingCommands.ToggleSuperscript,
                EditingCommands.AlignLeft, EditingCommands.AlignCenter, EditingCommands.AlignRight, EditingCommands.AlignJustify,
                EditingCommands.IncreaseFontSize, EditingCommands.DecreaseFontSize,
                EditingCommands.ToggleBullets, EditingCommands.ToggleNumbering,
                EditingCommands.IncreaseIndentation, EditingCommands.DecreaseIndentation })
            {
                CommandManager.RegisterClassCommandBinding(typeof(TokenTextBox),
                    new CommandBinding(command,
                        (s, e) => { e.Handled = true; },
                        (s, e) => { e.CanExecute = false; e.Handled = true; }));
            }
        }

        public TokenTextBox()
        {
            // IsDocumentEnabled is needed so the chip's "×" inside the document receives mouse
            // clicks.
            IsDocumentEnabled = true;

            this.AllowDrop = false;
            // The document is replaced here, so the bindings below must follow this line.
            Document = new FlowDocument { PagePadding = new Thickness(2, 0, 2, 0) };
            ApplyWrapping();

            foreach (var dp in new[] {
                TextElement.FontFamilyProperty, TextElement.FontSizeProperty, TextElement.FontWeightProperty,
                TextElement.FontStyleProperty, TextElement.ForegroundProperty })
            {
                // The document takes its font and foreground from the control, so setting them on
                // the control styles the typed text.
                Document.SetBinding(dp, new System.Windows.Data.Binding(dp.Name) { Source = this });
            }

            DataObject.AddCopyingHandler(this, OnCopying);
            DataObject.AddPastingHandler(this, OnPasting);
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Reacts only to outside changes. Changes made by OnTextChanged and Rebuild set _syncing
        /// and return here at once.
        /// </summary>
        static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tb = (TokenTextBox)d;
            if (tb._syncing) return;

            // Undo is off during the rebuild. Turning it off also clears the undo stack, so an
            // outside value cannot be undone back to the old content.
            tb.IsUndoEnabled = false;
            tb.Rebuild((string)e.NewValue);
            tb.IsUndoEnabled = true;
            tb.CaretPosition = tb.Document.ContentEnd;
        }

        public TextAlignment TextAlignment
        {
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }

        public TextDecorationCollection TextDecorations
        {
            get { return (TextDecorationCollection)GetValue(TextDecorationsProperty); }
            set { SetValue(TextDecorationsProperty, value); }
        }

        static void OnParagraphStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var tb = (TokenTextBox)d;
            foreach (Block block in tb.Document.Blocks)
            {
                tb.ApplyParagraphStyle(block as Paragraph);
            }
        }

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        /// <summary>
        /// With NoWrap a wide page of 10000 stops lines from wrapping. NaN lets the page follow the
        /// control width.
        /// </summary>
        void ApplyWrapping()
        {
            Document.PageWidth = TextWrapping == TextWrapping.NoWrap ? 10000 : Double.NaN;
        }

        /// <summary>
        /// Inserts plain text at the selection, replacing it. Any token text inside becomes a chip
        /// through the rebuild.
        /// </summary>
        public void InsertText(string value)
        {
            if (String.IsNullOrEmpty(value)) return;

            // Without AcceptsReturn all line breaks are dropped. With it, every line break is made
            // a single '\n' to match Serialize.
            if (!AcceptsReturn)
            {
                value = value.Replace("\r", "").Replace("\n", "");
            }
            else
            {
                value = value.Replace("\r\n", "\n").Replace('\r', '\n');
            }

            string text = Serialize(Document.ContentStart, Document.ContentEnd);
            // Offsets are counted in the serialized string, where a chip counts as its full token
            // length. For "a[name]b" with the caret after the chip, start is 7.
            int start = Serialize(Document.ContentStart, Selection.Start).Length;
            int end = Serialize(Document.ContentStart, Selection.End).Length;
            // Clamped to the text, with end never before start, so Substring cannot throw.
            start = Math.Max(0, Math.Min(start, text.Length));
            end = Math.Max(start, Math.Min(end, text.Length));

            text = text.Substring(0, start) + value + text.Substring(end);

            BeginChange();
            try
            {
                Rebuild(text);
                // Caret goes right after the inserted text, counted in the same serialized
                // offsets.
                CaretPosition = PointerAt(start + value.Length);
            }
            finally
            {
                EndChange();
            }
            this.Focus();
        }

        /// <summary>
        /// After each edit, the token count from the regex is checked against the number of chips.
        /// Typing "[ext]" in full, or a merge that forms a token, gives more matches than chips,
        /// and the document is rebuilt to turn it into a chip.
        /// </summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            if (!_syncing)
            {
                int chips;
                string text = Serialize(Document.ContentStart, Document.ContentEnd, out chips);

                if (TokenPattern.Matches(text).Count != chips)
                {
                    // The caret offset is taken before the rebuild, because the old pointers no
                    // longer hold afterwards.
                    int caret = Serialize(Document.ContentStart, CaretPosition).Length;
                    BeginChange();
                    try
                    {
                        Rebuild(text);
                        CaretPosition = PointerAt(caret);
                    }
                    finally
                    {
                        EndChange();
                    }
                }

                // _syncing keeps SetCurrentValue from calling back into Rebuild. SetCurrentValue
                // keeps any binding on Text in place.
                _syncing = true;
                try
                {
                    SetCurrentValue(TextProperty, text);
                }
                finally
                {
                    _syncing = false;
                }
            }
            base.OnTextChanged(e);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Only clicks on a chip's "×" are handled here. Clicks anywhere else go to normal
            // caret handling.
            var container = FindRemovedChip(e.OriginalSource as DependencyObject);
            if(container!=null)
            {
                var para = container.Parent as Paragraph;
                if (para != null)
                {
                    // After removal the caret lands where the chip began, counted before removal.
                    int caret = Serialize(Document.ContentStart, container.ElementStart).Length;
                    BeginChange();
                    try
                    {
                        para.Inlines.Remove(container);
                    }
                    finally
                    {
                        EndChange();
                    }
                    this.Focus();
                    CaretPosition = PointerAt(caret);
                }
                e.Handled = true;
                return;
            }
            base.OnPreviewMouseLeftButtonDown(e);
        }

        /// <summary>
        /// Walks up from the click source, through the logical parent first and then the visual
        /// parent. It returns the chip container only if a tagged remove element lies on the way.
        /// It stops at the control itself.
        /// </summary>
        static InlineUIContainer FindRemovedChip(DependencyObject source)
        {
            bool isRemoveButton = false;
            for (var element = source; element != null; )
            {
                var frameworkElement = element as FrameworkElement;
                if (frameworkElement != null && RemoveTag.Equals(frameworkElement.Tag))
                {
                    isRemoveButton = true;
                }
                if (element is InlineUIContainer)
                {
                    return isRemoveButton ? (InlineUIContainer)element : null;
                }
                if (element is TokenTextBox)
                {
                    return null;
                }
                element = LogicalTreeHelper.GetParent(element) ?? (element is Visual ? VisualTreeHelper.GetParent(element) : null);
            }
            return null;
        }

        void OnCopying(object sender, DataObjectCopyingEventArgs e)
        {
            // Copy writes only plain text with tokens written out, so pasting elsewhere gives the
            // template text rather than chips.
            string text = Serialize(Selection.Start, Selection.End);
            if (AcceptsReturn)
            {
                text = text.Replace("\n", Environment.NewLine);
            }
            e.DataObject.SetData(DataFormats.UnicodeText, text);
            e.DataObject.SetData(DataFormats.Text, text);
        }

        void OnPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Only Unicode text is taken (the true argument allows conversion). The default paste
            // is always cancelled, so rich content never enters.
            string content = e.SourceDataObject.GetData(DataFormats.UnicodeText, true) as string;
            e.CancelCommand();
            if (!String.IsNullOrEmpty(content))
            {
                InsertText(content);
            }
        }

        /// <summary>
        /// Rebuilds the whole document from plain text. One paragraph per line when AcceptsReturn
        /// is set, otherwise a single paragraph. Tokens become chips. Null counts as empty, which
        /// gives one empty paragraph.
        /// </summary>
        void Rebuild(string text)
        {
            // Changes to the document here must not be read back as user edits.
            _syncing = true;
            try
            {
                Document.Blocks.Clear();
                text = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');

                foreach (string line in (AcceptsReturn ? text.Split('\n') : new[] { text.Replace("\n", "") }))
                {
                    var paragraph = new Paragraph();
                    ApplyParagraphStyle(paragraph);
                    int pos = 0;
                    foreach (Match match in TokenPattern.Matches(line))
                    {
                        if (match.Index > pos)
                        {
                            paragraph.Inlines.Add(new Run(line.Substring(pos, match.Index - pos)));
                        }
                        paragraph.Inlines.Add(CreateChip(match.Value));
                        pos = match.Index + match.Length;
                    }
                    if (pos < line.Length)
                    {
                        paragraph.Inlines.Add(new Run(line.Substring(pos)));
                    }
                    Document.Blocks.Add(paragraph);
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Paragraphs get no margin, and the control's alignment and decorations. Non-paragraph
        /// blocks are skipped.
        /// </summary>
        void ApplyParagraphStyle(Paragraph paragraph)
        {
            if (paragraph == null) return;
            paragraph.Margin = new Thickness(0);
            paragraph.TextAlignment = TextAlignment;
            paragraph.TextDecorations = TextDecorations;
        }

        string Serialize(TextPointer start, TextPointer end)
        {
            int chips;
            return Serialize(start, end, out chips);
        }

        /// <summary>
        /// Turns a document range into template text. Chips give their token, LineBreak and the
        /// boundary between blocks give '\n', and other markup gives nothing. PointerAt must count
        /// exactly the same way, or caret offsets drift.
        /// </summary>
        string Serialize(TextPointer start, TextPointer end, out int chips)
        {
            var sb = new StringBuilder();
            chips = 0;

            // Ranges may be reversed, for example a selection made backwards, so the ends are
            // swapped.
            if (start.CompareTo(end) > 0)
            {
                var tmp = start; start = end; end = tmp;
            }

            var pointer = start;
            while (pointer != null && pointer.CompareTo(end) < 0)
            {
                var context = pointer.GetPointerContext(LogicalDirection.Forward);
                switch (context)
                {
                    case TextPointerContext.Text:
                        string run = pointer.GetTextInRun(LogicalDirection.Forward);
                        // Stops at end when it falls inside a run.
                        int take = Math.Min(run.Length, pointer.GetOffsetToPosition(end));
                        sb.Append(run, 0, take);
                        pointer = pointer.GetPositionAtOffset(take);
                        break;

                    case TextPointerContext.ElementStart:
                        var element = pointer.GetAdjacentElement(LogicalDirection.Forward);
                        var container = element as InlineUIContainer;
                        if (container != null)
                        {
                            sb.Append(GetToken(container));
                            chips++;
                            // A chip is skipped whole, so a range ending inside it still adds its
                            // full token.
                            pointer = container.ElementEnd;
                        }
                        else if (element is LineBreak)
                        {
                            sb.Append('\n');
                            pointer = ((LineBreak)element).ElementEnd;
                        }
                        else
                        {
                            pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                        }
                        break;

                    case TextPointerContext.ElementEnd:
                        var block = pointer.GetAdjacentElement(LogicalDirection.Forward) as Block;
                        // '\n' is added only between blocks, not after the last one, so "a\nb"
                        // gives back "a\nb".
                        if (block != null && block.NextBlock != null)
                        {
                            sb.Append('\n');
                        }
                        pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                        break;

                    default:
                        pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// The reverse of Serialize: finds the document position for a serialized offset. An offset
        /// past the end returns ContentEnd. A negative offset counts as 0.
        /// </summary>
        TextPointer PointerAt(int offset)
        {
            var current = 0;
            var pointer = Document.ContentStart;
            var end = Document.ContentEnd;
            if (offset < 0) offset = 0;

            while (pointer != null && pointer.CompareTo(end) < 0)
            {
                var context = pointer.GetPointerContext(LogicalDirection.Forward);
                switch (context)
                {
                    case TextPointerContext.Text:
                        string run = pointer.GetTextInRun(LogicalDirection.Forward);
                        // Uses >= so an offset exactly at a run's end lands in that run rather
                        // than after the next chip.
                        if (current + run.Length >= offset)
                        {
                            return pointer.GetPositionAtOffset(offset - current) ?? end;
                        }
                        current += run.Length;
                        pointer = pointer.GetPositionAtOffset(run.Length);
                        break;

                    case TextPointerContext.ElementStart:
                        if (current >= offset)
                        {
                            return pointer.GetInsertionPosition(LogicalDirection.Forward);
                        }
                        var element = pointer.GetAdjacentElement(LogicalDirection.Forward);
                        var container = element as InlineUIContainer;
                        if (container != null)
                        {
                            // A chip advances the count by its token length, matching Serialize.
                            current += GetToken(container).Length;
                            pointer = container.ElementEnd;
                        }
                        else if (element is LineBreak)
                        {
                            current++;
                            pointer = ((LineBreak)element).ElementEnd;
                        }
                        else
                        {
                            pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                        }
                        break;

                    case TextPointerContext.ElementEnd:
                        if (current >= offset)
                        {
                            return pointer.GetInsertionPosition(LogicalDirection.Backward);
                        }
                        var block = pointer.GetAdjacentElement(LogicalDirection.Forward) as Block;
                        if (block != null && block.NextBlock != null)
                        {
                            current++;
                        }
                        pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                        break;

                    default:
                        pointer = pointer.GetNextContextPosition(LogicalDirection.Forward);
                        break;
                }
            }

            return end;
        }

        /// <summary>
        /// The token is stored in the chip border's Tag. Any other child gives "", and Serialize
        /// then drops that container.
        /// </summary>
        static string GetToken(InlineUIContainer container)
        {
            var element = container.Child as FrameworkElement;
            if (element == null) return "";

            return element.Tag as string ?? "";
        }

        /// <summary>
        /// A chip is a bordered label and a "×" inside an InlineUIContainer. Its font is fixed, so
        /// the control's font settings do not change chips.
        /// </summary>
        static InlineUIContainer CreateChip(string token)
        {
            var label = new TextBlock
            {
                Text = GetDisplayName(token),
                VerticalAlignment = VerticalAlignment.Center
            };
            var remove = new TextBlock
            {
                Text = "×",
                Tag = RemoveTag,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(1, 0, 1, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.7,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal
            };
            panel.Children.Add(label);
            panel.Children.Add(remove);

            var border = new Border
            {
                Tag = token,
                ToolTip = token,
                Child = panel,
                Background = ChipBackground,
                BorderBrush = ChipBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 0, 3, 0),
                Margin = new Thickness(1, 0, 1, 0),
                Cursor = Cursors.Arrow,
                Focusable = false
            };
            TextElement.SetForeground(border, ChipForeground);
            TextElement.SetFontFamily(border, ChipFontFamily);
            TextElement.SetFontSize(border, ChipFontSize);
            TextElement.SetFontWeight(border, FontWeights.Normal);
            TextElement.SetFontStyle(border, FontStyles.Normal);

            return new InlineUIContainer(border) { BaselineAlignment = BaselineAlignment.Center };
        }

        static string GetDisplayName(string token)
        {
            switch (token)
            {
                case "[name]": return global::Tao.AppResources.Language.filename;
                case "[ext]": return global::Tao.AppResources.Language.file_extension;
                case "[mdt]": return global::Tao.AppResources.Language.modified_date_time;
                case "[odt]": return global::Tao.AppResources.Language.original_date_time;
                case "[exif_mnd]": return global::Tao.AppResources.Language.model_number_of_digicam;
                case "[exif_art]": return global::Tao.AppResources.Language.artist;
                case "[exif_dt]": return global::Tao.AppResources.Language.date_time;
                case "[exif_ex]": return global::Tao.AppResources.Language.exposure_time;
                case "[exif_fn]": return global::Tao.AppResources.Language.f_number;
                case "[exif_iso]": return global::Tao.AppResources.Language.iso_speed_ratings;
            }
            // Serial tokens show the count of '#'. "[###]" shows as the serial label, a space,
            // then "###".
            if(token.StartsWith("[#"))
            {
                return global::Tao.AppResources.Language.serial_number + " " + token.Substring(1, token.Length - 2);
            }
            return token;
        }

        static Brush Freeze(Brush brush)
        {
            brush.Freeze();
            return brush;
        }
    }
}
