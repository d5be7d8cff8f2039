// Starts parse-server with config.json, with one gap of the PostgreSQL adapter that the package
// ships filled: it saves a Bytes field on create but refuses to update one ("Postgres doesn't
// support update ... yet"). It keeps Bytes in jsonb as it keeps an Object, so an update of a
// Bytes field is handed on as an Object update, which writes the same value.
const { ParseServer } = require('parse-server');
const { PostgresStorageAdapter } = require('parse-server/lib/Adapters/Storage/Postgres/PostgresStorageAdapter');
const config = require('./config.json');

const updateObjectsByQuery = PostgresStorageAdapter.prototype.updateObjectsByQuery;
PostgresStorageAdapter.prototype.updateObjectsByQuery = function (className, schema, query, update, ...rest) {
  const bytes = Object.keys(update).filter((key) => update[key] && update[key].__type === 'Bytes');
  if (bytes.length > 0) {
    schema = { ...schema, fields: { ...schema.fields } };
    bytes.forEach((key) => { schema.fields[key] = { type: 'Object' }; });
  }
  return updateObjectsByQuery.call(this, className, schema, query, update, ...rest);
};

ParseServer.startApp(config)
  .then(() => console.log(`parse-server running on ${config.serverURL}`))
  .catch((error) => {
    console.error(error);
    process.exit(1);
  });
