/*
 * Adds mouse and keyboard handling to a ListBox of FileRecentItem entries while the attached
 * IsEnabled property is true. Each enabled ListBox gets its own State object, kept in a private
 * attached property, which carries one press across the down, move and up handlers. A single left
 * press records the point and item, a move past the system drag distance starts a file drag of
 * that item or of the whole selection, and a release without dragging applies any deferred
 * collapse to one item. Double-clicks, shortcut keys and presses on empty space call commands and
 * methods on the ShellViewModel resolved from ServiceProvider.
 */
using EasyScreenRecorder.Models;
using EasyScreenRecorder.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace EasyScreenRecorder
{
    /// <summary>최근 50 영상 리스트의 선택/복사/삭제 동작을 ListBox에 붙인다.</summary>
    public static class RecentListBehavior
    {
        /// <summary>다중 선택 리스트 전용 행동을 켠다</summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(RecentListBehavior),
                new PropertyMetadata(false, OnIsEnabledChanged));

        /// <summary>
        /// Holds the per-ListBox State; a new instance is stored each time the behavior is switched
        /// on, before any handler is attached, so the handlers can read it without a null check.
        /// </summary>
        private static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached("State", typeof(State), typeof(RecentListBehavior),
                new PropertyMetadata());

        public static bool GetIsEnabled(DependencyObject Element)
        {
            return (bool)Element.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject Element, bool Value)
        {
            Element.SetValue(IsEnabledProperty, Value);
        }

        /// <summary>IsEnabled가 바뀔 때마다 이벤트Subscribe/unsubscribe</summary>
        private static void OnIsEnabledChanged(DependencyObject D, DependencyPropertyChangedEventArgs E)
        {
            ListBox List = D as ListBox;
            if (List == null)
            {
                return;
            }
            // Removing all four handlers first means setting IsEnabled true twice does not attach
            // them twice, and setting it false leaves none attached.
            List.PreviewMouseLeftButtonDown -= OnPreviewMouseLeftButtonDown;
            List.PreviewMouseMove -= OnPreviewMouseMove;
            List.PreviewMouseLeftButtonUp -= OnPreviewMouseLeftButtonUp;
            List.PreviewKeyDown -= OnPreviewKeyDown;
            // A null or non-bool new value is treated as false.
            bool NewValue = E.NewValue is bool && (bool)E.NewValue;
            if (!NewValue)
            {
                return;
            }
            List.SetValue(StateProperty, new State());
            List.PreviewMouseLeftButtonDown += OnPreviewMouseLeftButtonDown;
            List.PreviewMouseMove += OnPreviewMouseMove;
            List.PreviewMouseLeftButtonUp += OnPreviewMouseLeftButtonUp;
            List.PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// Resolved from ServiceProvider on every access rather than cached.
        /// </summary>
        private static ShellViewModel Shell
        {
            get { return ServiceProvider.Get<ShellViewModel>(); }
        }

        // ------------------------------------------------------------- 마우스

        /// <summary>
        /// 항목 위 누름: 더블클릭은 재생. 이미 선택된 항목의 단일 클릭은 선택이 축소될 수 있으니
        /// "Up 시점"까지 대기한다. 항목 밖 빈 영역 누름은 선택 해제.
        /// </summary>
        private static void OnPreviewMouseLeftButtonDown(object Sender, MouseButtonEventArgs E)
        {
            ListBox List = (ListBox)Sender;
            State Mouse = (State)List.GetValue(StateProperty);
            // Each press starts from a cleared state, so values left by an earlier press cannot
            // arm a drag or a selection change.
            Mouse.Armed = false;
            Mouse.PendingSelect = null;
            Mouse.Item = null;

            // The search stops at the ListBox itself, so null means the press landed on the list's
            // own chrome or empty space rather than on an item.
            ListBoxItem ItemContainer = FindAncestor<ListBoxItem>(E.OriginalSource, List);
            if (ItemContainer == null)
            {
                // 스크롤바를 끌기 시작하면 누르는 즉시 선택이 풀려 목록이 재배치되곤 했다
                if (FindAncestor<ScrollBar>(E.OriginalSource, List) == null && List.SelectedItems.Count > 0)
                {
                    Shell.ClearRecentSelection();
                }
                // The event is not marked handled, so the ListBox still processes the press in its
                // usual way.
                return;
            }
            FileRecentItem File = ItemContainer.DataContext as FileRecentItem;
            if (File == null)
            {
                return;
            }

            // 항목 안 버튼의 클릭은 재생·선택과 무관하다 — 기본 동작 처리에 맡긴다
            bool OnButton = FindAncestor<ButtonBase>(E.OriginalSource, ItemContainer) != null;
            // A double-click on an item that is still saving, or on a button inside an item, is
            // left unhandled and returns without arming a drag.
            if (E.ClickCount == 2)
            {
                if (!OnButton && !File.IsSaving)
                {
                    Shell.OpenRecentCommand.Execute(File);
                    E.Handled = true;
                }
                return;
            }
            // Triple and later clicks are ignored.
            if (E.ClickCount != 1)
            {
                return;
            }

            // The start point is taken relative to the ListBox, the same frame the move handler
            // measures against.
            Mouse.Start = E.GetPosition(List);
            Mouse.Item = File;
            Mouse.Armed = !File.IsSaving; // 아직 닫히지 않은(저장 중) 파일은 끌 수 없다

            // 여러 개 선택된 상태에서 누른 항목 단일 클릭 → Up에서 그 하나로 축소
            if (!OnButton && File.IsSelected && List.SelectedItems.Count > 1
                && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
            {
                // Marking the press handled stops the ListBox from collapsing the multi-selection
                // at once, so all selected files can still be dragged; the item is focused here
                // because the ListBox no longer does it.
                Mouse.PendingSelect = File;
                ItemContainer.Focus();
                E.Handled = true;
            }
        }

        /// <summary>임계 거리를 넘기면 끌기 시작(선택된 항목에서 시작하면 전체 선택 파일)</summary>
        private static void OnPreviewMouseMove(object Sender, MouseEventArgs E)
        {
            ListBox List = (ListBox)Sender;
            State Mouse = (State)List.GetValue(StateProperty);
            // Only a press that armed a drag on an item is followed.
            if (!Mouse.Armed || Mouse.Item == null)
            {
                return;
            }
            // A move without the left button held disarms the press, so a later move cannot start
            // a drag.
            if (E.LeftButton != MouseButtonState.Pressed)
            {
                Mouse.Armed = false;
                return;
            }
            Point Current = E.GetPosition(List);
            // A drag starts once the pointer moves at least the system minimum on either axis;
            // with thresholds of 4, a move of 5 right and 0 down starts it, while 3 and 3 does
            // not.
            if (Math.Abs(Current.X - Mouse.Start.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(Current.Y - Mouse.Start.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            // Disarming first keeps later moves from starting a second drag, and clearing
            // PendingSelect stops the up handler from collapsing the selection that was just
            // dragged.
            Mouse.Armed = false;
            Mouse.PendingSelect = null;

            List<FileRecentItem> Targets;
            // Pressing an unselected item drags only that item; pressing a selected one drags
            // every selected FileRecentItem, with OfType skipping other item types.
            if (!Mouse.Item.IsSelected)
            {
                Targets = new List<FileRecentItem> { Mouse.Item };
            }
            else
            {
                Targets = List.SelectedItems.OfType<FileRecentItem>().ToList();
            }
            string[] Files = RecentFileTransfer.GetFiles(Targets);
            // If no paths come back for the targets, no drag starts and the event stays unhandled.
            if (Files.Length == 0)
            {
                return;
            }

            // 드래그 입력 장치가 ListBox에 캡처된 채 드롭 타깃으로 넘어가면 대상의 마우스 입력까지 막혔다
            System.Windows.Input.Mouse.Capture(null);
            try
            {
                // DoDragDrop runs its own loop and returns only when the drop ends, offering the
                // files for copy only; a failure goes to a trace warning, not to the user.
                DragDrop.DoDragDrop(List, RecentFileTransfer.CreateDataObject(Files), DragDropEffects.Copy);
            }
            catch (Exception Ex)
            {
                Trace.TraceWarning("RecentList: drag failed: " + Ex.Message);
            }
            E.Handled = true;
        }

        /// <summary>무동작으로 Up → 대기 중인 단일 선택 확정</summary>
        private static void OnPreviewMouseLeftButtonUp(object Sender, MouseButtonEventArgs E)
        {
            ListBox List = (ListBox)Sender;
            State Mouse = (State)List.GetValue(StateProperty);
            // A release always disarms the drag, even when no selection is pending.
            Mouse.Armed = false;
            FileRecentItem PendingSelect = Mouse.PendingSelect;
            Mouse.PendingSelect = null;
            // The pending item is applied only while it is still among the list's Items, skipping
            // one that left the list between press and release.
            if (PendingSelect != null && List.Items.Contains(PendingSelect))
            {
                // Up에서 명시 지정하면 ListBox 내부 처리와 충돌하지 않는다
                List.SelectedItem = PendingSelect;
            }
        }

        // ------------------------------------------------------------- 키보드

        /// <summary>
        /// 리스트 전용 단축키: Enter 재생 / Ctrl+C 복사 / Del 숨김 / Shift+Del 삭제 /
        /// Ctrl+PgUp/PgDn 페이지 이동 / Esc 선택 해제.
        /// </summary>
        private static void OnPreviewKeyDown(object Sender, KeyEventArgs E)
        {
            ListBox List = (ListBox)Sender;
            ShellViewModel Shell = RecentListBehavior.Shell;
            // With Alt held WPF reports Key.System and puts the real key in SystemKey; such
            // combinations then fail every modifier check below.
            Key Key = E.Key == Key.System ? E.SystemKey : E.Key;
            ModifierKeys Modifiers = Keyboard.Modifiers;

            // Each shortcut is marked handled only when its condition holds, so other keys and
            // combinations keep the ListBox's own behavior.
            switch (Key)
            {
                case Key.Enter:
                    if (Modifiers != ModifierKeys.None)
                    {
                        break;
                    }
                    {
                        // Enter acts only when the key came from an item container itself, so it
                        // does nothing while a button inside an item has focus.
                        ListBoxItem Item = E.OriginalSource as ListBoxItem;
                        FileRecentItem File = Item == null ? null : Item.DataContext as FileRecentItem;
                        if (File != null && !File.IsSaving)
                        {
                            Shell.OpenRecentCommand.Execute(File);
                            E.Handled = true;
                        }
                    }
                    break;
                case Key.C:
                    if (Modifiers == ModifierKeys.Control && List.SelectedItems.Count > 0)
                    {
                        Shell.CopySelectedFilesCommand.ExecuteIfCan();
                        E.Handled = true;
                    }
                    break;
                case Key.Delete:
                    if (Modifiers == ModifierKeys.None && List.SelectedItems.Count > 0)
                    {
                        // Plain Delete and Shift+Delete run different commands, and both need a
                        // non-empty selection.
                        Shell.RemoveSelectedRecentCommand.ExecuteIfCan();
                        E.Handled = true;
                    }
                    else if (Modifiers == ModifierKeys.Shift && List.SelectedItems.Count > 0)
                    {
                        Shell.DeleteSelectedRecentCommand.ExecuteIfCan();
                        E.Handled = true;
                    }
                    break;
                case Key.Escape:
                    if (Modifiers == ModifierKeys.None && List.SelectedItems.Count > 0)
                    {
                        Shell.ClearRecentSelection();
                        E.Handled = true;
                    }
                    break;
                case Key.PageUp:
                case Key.PageDown:
                    if (Modifiers == ModifierKeys.Control)
                    {
                        if (Shell.HasRecentPages)
                        {
                            // The target is the current page plus or minus one, e.g. page 2
                            // becomes 3 on Ctrl+PageDown; this handler does not clamp it.
                            Shell.GoToRecentPage(Shell.RecentPage + (Key == Key.PageDown ? 1 : -1));
                            // Forcing layout creates the new page's item containers before
                            // FocusFirstItem searches the visual tree for one.
                            List.UpdateLayout();
                            FocusFirstItem(List);
                            E.Handled = true;
                        }
                    }
                    break;
            }
        }

        /// <summary>첫 항목에 포커스, 항목 컨테이너가 없으면 리스트 자체에 포커스</summary>
        private static void FocusFirstItem(ListBox List)
        {
            ListBoxItem Item = FindDescendant<ListBoxItem>(List);
            if (Item != null)
            {
                Item.Focus();
            }
            else
            {
                List.Focus();
            }
        }

        private static T FindDescendant<T>(DependencyObject Parent) where T : DependencyObject
        {
            // Depth-first, pre-order search: each child is tested before its own descendants, the
            // first match ends the whole search, and null means none was found.
            for (int I = 0; I < VisualTreeHelper.GetChildrenCount(Parent); I++)
            {
                DependencyObject Child = VisualTreeHelper.GetChild(Parent, I);
                T Found = Child as T;
                if (Found != null)
                {
                    return Found;
                }
                Found = FindDescendant<T>(Child);
                if (Found != null)
                {
                    return Found;
                }
            }
            return null;
        }

        /// <summary>시각(Visual)·논리(Logical) 트리를 함께 따라 조상을 찾음</summary>
        private static T FindAncestor<T>(object Source, DependencyObject StopAt) where T : DependencyObject
        {
            // The source itself is tested first; the walk ends with null at StopAt or at the top
            // of the tree.
            DependencyObject Current = Source as DependencyObject;
            while (Current != null && Current != StopAt)
            {
                T Found = Current as T;
                if (Found != null)
                {
                    return Found;
                }
                // Visual and Visual3D elements climb the visual tree; other elements, such as
                // content elements inside text, are not visuals, so they climb the logical tree
                // instead.
                Current = Current is Visual || Current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(Current)
                    : LogicalTreeHelper.GetParent(Current);
            }
            return null;
        }

        /// <summary>
        /// Press state shared by the three mouse handlers; one instance lives on each enabled
        /// ListBox.
        /// </summary>
        private class State
        {
            /// <summary>
            /// Press point relative to the ListBox.
            /// </summary>
            public Point Start;
            public FileRecentItem Item;
            /// <summary>
            /// True while a press on an item that is not saving may still turn into a drag.
            /// </summary>
            public bool Armed;
            /// <summary>
            /// Item to become the only selection on release, set only when a plain click lands on
            /// one of several selected items.
            /// </summary>
            public FileRecentItem PendingSelect;
        }
    }
}
