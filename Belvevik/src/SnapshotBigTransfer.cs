/*
 * Immutable positional record with value equality over all nine fields, where From and To may be
 * null.
 */
namespace Belvevik;

public sealed record SnapshotBigTransfer(
    string Date,
    int Player,
    string Name,
    int? From,
    int? To,
    long Fee,
    bool Loan,
    int Ability,
    string DateOfBirth
);
