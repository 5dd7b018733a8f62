/*
 * Declares what a custom data field definition exposes: a read-only id, a settable group
 * aggregation and settable options text.
 */
using System;

namespace ZoneFiveSoftware.Common.Data.Fitness.CustomData
{
    public interface ICustomDataFieldDefinition
    {
        Guid Id { get; }
        CustomDataFieldGroupAggregation.AggregationType GroupAggregation { get; set; }
        string Options { get; set; }
    }
}
