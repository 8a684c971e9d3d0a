light-pml 1
title Fennec test chat
h1 Test chat
p Messages sent here are kept by the relay and come back to every page that asks.
request get /messages
wake 5000
form post /post
field text Message
button Send
end
