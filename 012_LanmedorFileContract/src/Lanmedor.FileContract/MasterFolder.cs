/*
 * The six top-level folders of the file contract's tree, each created on check.
 */
namespace Lanmedor.FileContract;

public enum MasterFolder {
    Outbound,
    Sent,
    Inbound,
    Status,
    Ack,
    Error,
}
