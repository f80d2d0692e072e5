using System;
using System.Globalization;
using System.Windows;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 录制状态到 Visibility / bool 的统一转换器。
    /// ConverterParameter 取值：
    /// - "NotIdle"（默认）：非空闲 -> Visible（录制 / 暂停时显示的 UI）
    /// - "Idle"         ：空闲 -> Visible（停止时显示的占位）
    /// - "Paused"       ：暂停 -> Visible（仅暂停时显示）
    /// 目标类型为 Visibility 时返回 Visibility，否则返回 bool，
    /// 让同一个转换器能同时服务 Visibility 绑定和 IsEnabled 绑定。
    /// </summary>
    public class RecorderStateConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            // Null or non-state input is treated as Idle.
            RecorderState State = Value is RecorderState S ? S : RecorderState.Idle;
            bool ShouldBeTrue = (Parameter as string) switch
            {
                "Paused" => State == RecorderState.Paused,
                "Idle" => State == RecorderState.Idle,
                _ => State != RecorderState.Idle,
            };
            // Exact type check. Any other target type, including object, receives a bool.
            if (TargetType == typeof(Visibility))
                return ShouldBeTrue ? Visibility.Visible : Visibility.Collapsed;
            return ShouldBeTrue;
        }
    }
}
