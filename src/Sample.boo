# One account with two orders; prints each order's id with the account's number and limit.
account = Account()
account.AccountNumber = 1001
account.MaxOrderTotal = 250
first = Order()
first.Account = account
second = Order()
second.Account = account
print "order", first.Id, "account", first.Account.AccountNumber, "limit", first.Account.MaxOrderTotal
print "order", second.Id, "account", second.Account.AccountNumber, "limit", second.Account.MaxOrderTotal
