<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>系统升级中</title></head>
<body>
    <p>系统升级中，敬请期待！</p>
</body>
</html>
