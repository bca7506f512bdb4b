# Azure stand-in: Azure.Storage. The handler imports it by name; none of the jobs calls its cmdlets,
# so it holds none.
