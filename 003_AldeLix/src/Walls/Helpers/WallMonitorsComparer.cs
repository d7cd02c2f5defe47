/*
 * Orders wall monitors by comparing their properties one at a time in a fixed sequence. It returns
 * the first nonzero result, and 0 only when every checked property matches. A null text property
 * sorts before a set one, and Nullable.Compare puts a missing number before any value. The
 * locked-coordinate fields count only when both monitors have them.
 */
using Maw.Common.Domain.Models.WallsModels;
using System;
using System.Collections.Generic;

namespace AldeLix.Walls.Helpers
{
    public class WallMonitorsComparer : Comparer<WallMonitor>
    {
        /// <summary>
        /// Example: two monitors with the same DisplayText but Angle 0 and Angle 90 give a negative
        /// result at the Angle step, so x sorts first.
        /// </summary>
        public override int Compare(WallMonitor x, WallMonitor y)
        {
            // A null monitor sorts after any non-null one; two null monitors are equal.
            if (x is null)
            {
                return y is null ? 0 : 1;
            }

            if (y is null)
            {
                return -1;
            }

            // Text properties follow one pattern: null sorts first, and when both are set the
            // property's own CompareTo decides.
            if (x.DisplayText == null && y.DisplayText != null) return -1;
            if (y.DisplayText == null && x.DisplayText != null) return 1;
            if (x.DisplayText != null && y.DisplayText != null && x.DisplayText.CompareTo(y.DisplayText) != 0)
                return x.DisplayText.CompareTo(y.DisplayText);
            // Nullable.Compare treats two nulls as equal and a null as less than any value, so
            // Brightness null against 0 gives a negative result.
            if (Nullable.Compare(x.Angle, y.Angle) != 0)
                return Nullable.Compare(x.Angle, y.Angle);
            if (Nullable.Compare(x.Brightness, y.Brightness) != 0)
                return Nullable.Compare(x.Brightness, y.Brightness);
            if (x.ClientIP == null && y.ClientIP != null) return -1;
            if (y.ClientIP == null && x.ClientIP != null) return 1;
            if (x.ClientIP != null && y.ClientIP != null && x.ClientIP.CompareTo(y.ClientIP) != 0)
                return x.ClientIP.CompareTo(y.ClientIP);
            if (Nullable.Compare(x.Column, y.Column) != 0)
                return Nullable.Compare(x.Column, y.Column);
            if (Nullable.Compare(x.CompressionQuality, y.CompressionQuality) != 0)
                return Nullable.Compare(x.CompressionQuality, y.CompressionQuality);
            if (Nullable.Compare(x.CompressionSubSampling, y.CompressionSubSampling) != 0)
                return Nullable.Compare(x.CompressionSubSampling, y.CompressionSubSampling);
            if (Nullable.Compare(x.Contrast, y.Contrast) != 0)
                return Nullable.Compare(x.Contrast, y.Contrast);
            // FunctionType, IsActive, IsRotated and MonitorGroupId call CompareTo directly on x's
            // value, with no separate null branch.
            if (x.FunctionType.CompareTo(y.FunctionType) != 0)
                return x.FunctionType.CompareTo(y.FunctionType);
            if (Nullable.Compare(x.GroupId, y.GroupId) != 0)
                return Nullable.Compare(x.GroupId, y.GroupId);
            if (Nullable.Compare(x.Height, y.Height) != 0)
                return Nullable.Compare(x.Height, y.Height);
            if (Nullable.Compare(x.Width, y.Width) != 0)
                return Nullable.Compare(x.Width, y.Width);
            // IdMappingValue, MonitorHandler and ScreenName use the same null-first text pattern
            // as DisplayText and ClientIP.
            if (x.IdMappingValue == null && y.IdMappingValue != null) return -1;
            if (y.IdMappingValue == null && x.IdMappingValue != null) return 1;
            if (x.IdMappingValue != null && y.IdMappingValue != null && x.IdMappingValue.CompareTo(y.IdMappingValue) != 0)
                return x.IdMappingValue.CompareTo(y.IdMappingValue);
            if (x.IsActive.CompareTo(y.IsActive) != 0)
                return x.IsActive.CompareTo(y.IsActive);
            if (x.IsRotated.CompareTo(y.IsRotated) != 0)
                return x.IsRotated.CompareTo(y.IsRotated);
            if (Nullable.Compare(x.LeftPosition, y.LeftPosition) != 0)
                return Nullable.Compare(x.LeftPosition, y.LeftPosition);
            // If either monitor has no LockedCoordinates, all four locked checks are skipped. A
            // monitor with locked coordinates and one without can then still compare equal if
            // every other property matches.
            if (x.LockedCoordinates != null && y.LockedCoordinates != null)
            {
                // Inside LockedCoordinates the order is group ID, then handler, then top point,
                // then left point.
                if (x.LockedCoordinates.MonitorGroupId.CompareTo(y.LockedCoordinates.MonitorGroupId) != 0)
                    return x.LockedCoordinates.MonitorGroupId.CompareTo(y.LockedCoordinates.MonitorGroupId);
            }
            if (x.LockedCoordinates != null && y.LockedCoordinates != null)
            {
                if (x.LockedCoordinates.MonitorHandler.CompareTo(y.LockedCoordinates?.MonitorHandler) != 0)
                    return x.LockedCoordinates.MonitorHandler.CompareTo(y.LockedCoordinates.MonitorHandler);
            }
            if (x.LockedCoordinates != null && y.LockedCoordinates != null)
            {
                if (x.LockedCoordinates.TopPoint.CompareTo(y.LockedCoordinates.TopPoint) != 0)
                    return x.LockedCoordinates.TopPoint.CompareTo(y.LockedCoordinates.TopPoint);
            }
            if (x.LockedCoordinates != null && y.LockedCoordinates != null)
            {
                if (x.LockedCoordinates.LeftPoint.CompareTo(y.LockedCoordinates.LeftPoint) != 0)
                    return x.LockedCoordinates.LeftPoint.CompareTo(y.LockedCoordinates.LeftPoint);
            }
            // MonitorGroupId and MonitorHandler are checked twice: once inside LockedCoordinates
            // above and once on the monitor itself here. The two checks are independent.
            if (x.MonitorGroupId.CompareTo(y.MonitorGroupId) != 0)
                return x.MonitorGroupId.CompareTo(y.MonitorGroupId);
            if (x.MonitorHandler == null && y.MonitorHandler != null) return -1;
            if (y.MonitorHandler == null && x.MonitorHandler != null) return 1;
            if (x.MonitorHandler != null && y.MonitorHandler != null && x.MonitorHandler.CompareTo(y.MonitorHandler) != 0)
                return x.MonitorHandler.CompareTo(y.MonitorHandler);
            if (Nullable.Compare(x.MonitorIndex, y.MonitorIndex) != 0)
                return Nullable.Compare(x.MonitorIndex, y.MonitorIndex);
            if (Nullable.Compare(x.Row, y.Row) != 0)
                return Nullable.Compare(x.Row, y.Row);
            if (x.ScreenName == null && y.ScreenName != null) return -1;
            if (y.ScreenName == null && x.ScreenName != null) return 1;
            if (x.ScreenName != null && y.ScreenName != null && x.ScreenName.CompareTo(y.ScreenName) != 0)
                return x.ScreenName.CompareTo(y.ScreenName);
            if (Nullable.Compare(x.TopPosition, y.TopPosition) != 0)
                return Nullable.Compare(x.TopPosition, y.TopPosition);
            if (Nullable.Compare(x.WallIndex, y.WallIndex) != 0)
                return Nullable.Compare(x.WallIndex, y.WallIndex);
            // A result of 0 means every listed property matched. Properties not listed here never
            // affect the order.
            return 0;
        }
    }
}
