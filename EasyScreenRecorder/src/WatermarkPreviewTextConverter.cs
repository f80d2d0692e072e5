using System;
using System.Globalization;

namespace EasyScreenRecorder
{
    /// <summary>
    /// 水印文字预览转换器：把模板里的 {date} / {time} / {datetime} 替换成当前时间。
    /// 让 UI 可以直接显示「最终文本」，用户改模板时立刻看到效果。
    /// </summary>
    public class WatermarkPreviewTextConverter : OneWayConverter
    {
        public override object Convert(object Value, Type TargetType, object Parameter, CultureInfo Culture)
        {
            // The recording draws the same text (OverlayRules.ExpandWatermark).
            return Video.OverlayRules.ExpandWatermark(Value as string ?? "", DateTime.Now);
        }
    }
}
