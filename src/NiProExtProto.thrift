// The service's interface as ThriftController uses it. The C# binding is generated from this
// file at build time (thrift --gen netstd) and is not committed.
namespace netstd QuabeDor

struct TableUpdate {
    1: string tableName,
    2: list<string> fields,
    3: i64 deleted_id
}

struct TableUpdates {
    1: list<TableUpdate> updates
}

struct Filter {
    1: i32 field,
    2: string condition,
    3: string value
}

struct Filters {
    1: list<Filter> filters
}

service NiProExtProto_Tables {
    void Subscribe(1: string tableName),
    i64 GetCurrentClient(),
    TableUpdates GetUpdates(),
    TableUpdates GetHistory(),
    bool Insert(1: TableUpdate update),
    bool Delete(1: string tableName, 2: i64 id),
    void RequestHistory(1: string tableName, 2: Filters filters)
}
