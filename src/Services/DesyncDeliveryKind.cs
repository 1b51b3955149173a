/*
 * Delivery outcomes numbered from 0, so NoProfile is the default value.
 */
namespace TalriRia.Services;

public enum DesyncDeliveryKind
{
    NoProfile,
    InvalidInput,
    Accepted,
    Rejected,
    Unavailable,
    Stopped
}
